/*
 * Carries a status value together with the game instance it refers to, as a plain settable pair.
 */
using Dratavo.FenlaLia.Enumerations;

namespace Dratavo.FenlaLia.Common
{
	public class CAddGameInstanceResult
	{
		public EAddGameInstanceStatus Status { get; set; }
		public CGameInstance Instance { get; set; }
	}
}
