namespace Dratavo.FenlaLia.Common
{
  /// <summary>
  /// Values start at 1, so a default of 0 is not a defined status.
  /// </summary>
  public enum EBugReportStatus
  {
    /// <summary>
    /// Error was reported successfully.
    /// </summary>
    Successful = 1,
    /// <summary>
    /// Client needs to be updated.
    /// </summary>
    OutOfDateClient = 2,
    /// <summary>
    /// Addon owner has opted out of bug reports.
    /// </summary>
    AuthorOptedOut = 3,
    /// <summary>
    /// User is unknown.
    /// </summary>
    UnknownUser = 4,
    /// <summary>
    /// Unknown client platform, os, or branch id.
    /// </summary>
    UnknownProductVersion = 5,
    /// <summary>
    /// Unknown server error occurred.
    /// </summary>
    UnknownError = 6
  }
}
