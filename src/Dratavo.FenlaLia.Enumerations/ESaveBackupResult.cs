/*
 * Success aliases Saved at 0, so NoFilesFound continues at 1.
 */
namespace Dratavo.FenlaLia.Enumerations
{
	public enum ESaveBackupResult
	{
		Saved,
		Success = Saved,
		NoFilesFound,
		IdenticalBackup,
		FailedToSave,
		Failed
	}
}
