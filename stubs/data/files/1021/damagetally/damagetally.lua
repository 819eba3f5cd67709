-- DamageTally 2.0
local total, perSecond, started = 0, 0, 0
function DamageTally_OnDamage(amount)
  total = total + amount
  perSecond = total / math.max(1, GetTime() - started)
end
