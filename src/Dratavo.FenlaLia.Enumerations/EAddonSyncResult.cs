/*
 * Three add-on sync outcomes, with Success as the zero default.
 */
namespace Dratavo.FenlaLia.Enumerations
{
	public enum EAddonSyncResult
	{
		Success,
		PreApply,
		Failed
	}
}
