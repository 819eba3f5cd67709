DamageTallyFrame = CreateFrame("Frame", "DamageTallyFrame", UIParent)
