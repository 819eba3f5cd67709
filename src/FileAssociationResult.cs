/*
 * Result codes for file association: Successful is zero and the rest follow as one to four.
 */
namespace Dratavo.FenlaLia.Common
{
  public enum FileAssociationResult
  {
    Successful = 0,
    UnauthorizedAccess,
    UnhandledException,
    CorruptGuid,
    UnableToNotifyShell    
  }
}
