/*
 * Passed aliases Successful at 1, so Failed follows as 2.
 */
namespace Dratavo.FenlaLia.Enumerations
{
	public enum EStartupTaskStatus
	{
		Processing = 0,
		Successful,
		Passed = Successful,
		Failed
	}
}
