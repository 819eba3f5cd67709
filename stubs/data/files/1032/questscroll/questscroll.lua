function QuestScroll_List()
  for _, title in ipairs(QuestScroll_Sorted()) do print(title) end
end
