function QuestScroll_Sorted()
  local t = {}
  for i = 1, GetNumQuestLogEntries() do t[#t + 1] = GetQuestLogTitle(i) end
  table.sort(t)
  return t
end
