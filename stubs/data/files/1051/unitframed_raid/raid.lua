for i = 1, 40 do UnitFramed:Create("raid" .. i) end
