namespace Dratavo.FenlaLia.Common
{
  /// <summary>
  /// Method to execute during startup process.
  /// </summary>
  /// <returns>True if the startup process should be aborted due to an unrecoverable error</returns>
  public delegate bool StartupTaskProcessDelegate();
}
