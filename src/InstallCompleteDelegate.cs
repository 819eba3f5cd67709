namespace Dratavo.FenlaLia.Common
{
  /// <summary>
  /// Defines a method which will be executed upon successful completion of the task.
  /// </summary>
  /// <param name="task">The task.</param>
  public delegate void InstallCompleteDelegate( CInstallTask task );
}
