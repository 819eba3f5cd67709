using System.ComponentModel;

namespace Dratavo.FenlaLia.Enumerations
{
	/// <summary>
	/// Descriptions are the tracker's form codes.
	/// </summary>
	public enum ECurseforgeBugType
	{
		[Description("d")] Bug = 1
	}
}
