namespace Dratavo.FenlaLia.Enumerations
{
	/// <summary>
	/// NotInstalled and Ready are other names of None, and Installed of Finished.
	/// </summary>
	public enum EInstallState
	{
		None = 0,
		NotInstalled = None,
		Ready = None,
		Pending,
		StartingDownload,
		Downloading,
		Unzipping,
		Finished,
		Installed = Finished,
		Update,
		Failed
	}
}
