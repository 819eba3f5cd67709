UnitFramed = { frames = {} }
function UnitFramed:Create(unit)
  self.frames[unit] = CreateFrame("Button", nil, UIParent, "SecureUnitButtonTemplate")
end
