namespace Dratavo
{
	/// <summary>
	/// Upper-case names are aliases of the same levels. Error equals Dratavo.FenlaLia.Enumerations.ELogLevel.Error.
	/// </summary>
	public enum ELogLevel
	{
		Debug = 0,
		Info = 1,
		Error = 2,
		FATAL = 3,
		INFO = Info,
		ERROR = Error
	}
}
