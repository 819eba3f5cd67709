namespace Dratavo.FenlaLia.Enumerations
{
	/// <summary>
	/// Values are the ticket service's type ids.
	/// </summary>
	public enum ETicketType
	{
		ClientCrash = 1,
		AutoCrashReport = 2
	}
}
