function QuestScroll_List()
  for i = 1, GetNumQuestLogEntries() do print(GetQuestLogTitle(i)) end
end
