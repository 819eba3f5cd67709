/*
 * Declares no members, so any value comes from an integer cast.
 */
namespace Dratavo.FenlaLia.Enumerations
{
	public enum EApplicationUpdatePreference
	{
	}
}
