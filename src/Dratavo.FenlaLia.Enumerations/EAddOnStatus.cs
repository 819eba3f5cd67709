namespace Dratavo.FenlaLia.Enumerations
{
	/// <summary>
	/// Persisted in GameInstanceDatabase.dat: keep the values.
	/// </summary>
	public enum EAddOnStatus
	{
		None = 0,
		UpToDate = 1,
		UpdateAvailable = 2,
		NewlyUpdated = 3,
		Ignore = 4,
		WorkingCopy = 5,
		ReInstall = 7,
		Updated = UpToDate,
		UpgradeComplete = NewlyUpdated
	}
}
