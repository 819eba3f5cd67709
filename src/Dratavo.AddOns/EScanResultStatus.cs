namespace Dratavo.AddOns
{
	/// <summary>
	/// Error1 = access denied, Error5 = no matching files, Error8 = other failure, IgnoredNoSize = folder missing; the descriptive names are aliases.
	/// </summary>
	public enum EScanResultStatus
	{
		Success = 0,
		Error1 = 1,
		Error5 = 5,
		Error8 = 8,
		IgnoredNoSize = 9,
		Ignored = IgnoredNoSize,
		FolderNotFound = IgnoredNoSize,
		SecurityException = Error1,
		EmptyDirectory = Error5,
		ScanException = Error8
	}
}
