namespace Dratavo.AddOns
{
	/// <summary>
	/// Hour thresholds, ascending; the names are the feed file names (feed/{name}.zip).
	/// </summary>
	public enum EFeedTimespan
	{
		Hour = 1,
		Day = 24,
		Week = 168,
		Month = 720,
		AllTime = int.MaxValue
	}
}
