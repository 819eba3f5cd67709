/*
 * Serializable observable collection of game instances; it adds no members.
 */
using System;

namespace Dratavo.FenlaLia.Common
{
	[Serializable]
	public class CObservableGameInstanceList : BaseObservableCollection<CGameInstance>
	{
	}
}
