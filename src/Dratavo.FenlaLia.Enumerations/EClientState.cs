/*
 * Client states by implicit numbering: LOCAL 0, ONLINE 1, Shutdown 2.
 */
namespace Dratavo.FenlaLia.Enumerations
{
	public enum EClientState
	{
		LOCAL = 0,
		ONLINE,
		Shutdown
	}
}
