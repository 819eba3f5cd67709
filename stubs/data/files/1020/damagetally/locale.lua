DamageTallyL = { TOTAL = "Total", PER_SECOND = "Per second" }
