/*
 * Serializable observable collection of installed add-ons; it adds no members.
 */
using System;

namespace Dratavo.FenlaLia.Common
{
	[Serializable]
	public class CObservableAddOnList : BaseObservableCollection<CInstalledAddOn>
	{
	}
}
