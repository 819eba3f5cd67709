namespace Dratavo.FenlaLia.Enumerations
{
	/// <summary>
	/// Names set and tested under different names are joined: NotInstalled and Ready are None, Installed is Finished.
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
