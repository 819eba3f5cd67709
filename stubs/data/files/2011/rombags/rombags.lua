function RomBags_Open()
  for bag = 1, 6 do OpenBag(bag) end
end
