using System.ComponentModel;

namespace Dratavo.FenlaLia.Enumerations
{
	/// <summary>
	/// Values are the ticket service's priority ids; descriptions are the tracker's form codes.
	/// </summary>
	public enum EBugPriority
	{
		[Description("n")] WillNotSubmit = 1
	}
}
