/*
 * Four outcomes of adding a game instance, with Success as 0.
 */
namespace Dratavo.FenlaLia.Enumerations
{
	public enum EAddGameInstanceStatus
	{
		Success,
		Missing,
		Incompatible,
		Duplicate
	}
}
