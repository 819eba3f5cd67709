-- DamageTally 1.9
local total, perSecond, started = 0, 0, 0
function DamageTally_OnDamage(amount)
  total = total + amount
end
