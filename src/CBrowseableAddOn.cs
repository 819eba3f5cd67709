using Dratavo.AddOns;

namespace Dratavo.FenlaLia.Common
{
	/// <summary>An add-on of the service offered for browsing, with the file that would be installed.</summary>
	public class CBrowseableAddOn
	{
		public int Id { get; set; }
		public CAddOnFile LatestFile { get; set; }
	}
}
