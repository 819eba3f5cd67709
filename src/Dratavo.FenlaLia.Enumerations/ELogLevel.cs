namespace Dratavo.FenlaLia.Enumerations
{
	/// <summary>
	/// Same value as Dratavo.ELogLevel.Error.
	/// </summary>
	public enum ELogLevel
	{
		Error = 2
	}
}
