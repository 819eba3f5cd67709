function DamageTally_ShowOptions()
  print("DamageTally options")
end
