for i = 1, 4 do UnitFramed:Create("party" .. i) end
