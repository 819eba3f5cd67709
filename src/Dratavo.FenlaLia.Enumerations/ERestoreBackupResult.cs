/*
 * Five backup restore outcomes numbered 0 to 4, Restored first.
 */
namespace Dratavo.FenlaLia.Enumerations
{
	public enum ERestoreBackupResult
	{
		Restored,
		AlreadyRestored,
		CouldNotCreateDirectory,
		WebClientException,
		Failed
	}
}
