using System;
using System.IO;
using System.Windows.Forms;

namespace Dratavo.FenlaLia.Common.Utilities
{
  /// <summary>
  /// Helper methods for file I/O.
  /// </summary>
  public static class CFileUtility
  {
    /// <summary>
    /// Return a path relative to the base application directory.
    /// Effectively re-roots a relative path to be contained in the application directory.
    /// </summary>
    /// <param name="path">Path to be combined with the base directory.</param>
    /// <returns></returns>
    public static string GetAppRelativePath( string path )
    {
      // Application.ExecutablePath is the running exe, so the result depends on where the host is
      // installed, not on the current working directory. If path is rooted, Path.Combine returns
      // it unchanged.
      return Path.Combine( Path.GetDirectoryName(Application.ExecutablePath), path );
    }

    /// <summary>
    /// Copies all the files and directories contained within the specified folder to a new location.
    /// </summary>
    /// <param name="sourceFolder">The source folder.</param>
    /// <param name="destFolder">The destination folder.</param>
    /// <param name="ignoreExceptions">Do not throw if an exception is hit trying to copy a file.</param>
    /// <remarks>Warning. This will overwrite any existing files with the same name in the destination folder.</remarks>
    public static void CopyFolder( string sourceFolder, string destFolder, bool ignoreExceptions )
    {
      //if the specified folder doesn't exist, have no fear! create it!
      if( !Directory.Exists( destFolder ) )
      {
        // Creating the destination first lets recursion build each nested level before its files
        // are copied into it.
        Directory.CreateDirectory( destFolder );
      }

      //first copy all the files into the destination folder
      String[] files = Directory.GetFiles( sourceFolder );

      foreach( string file in files )
      {
        String name = Path.GetFileName( file );
        String dest = Path.Combine( destFolder, name );

        try
        {
          // Overwrite is true, so a file of the same name in the destination is replaced.
          File.Copy( file, dest, true );
        }
        catch( Exception ex )
        {
          // Every failure is logged, even when ignoreExceptions lets the loop carry on to the next
          // file.
          Logger.Log( "File Copy Exception: {0}", ELogLevel.Error, ex.CompleteDetails() );
          if( !ignoreExceptions )
          {
            // With ignoreExceptions false, the first failure stops the copy, and files already
            // copied stay in place.
            throw ex;
          }
        }
      }

      //now do the same thing for all the other folders recursively
      string[] folders = Directory.GetDirectories( sourceFolder );
      foreach( string folder in folders )
      {
        string name = Path.GetFileName( folder );

        //skip hidden folders, they are likely .svn
        if( name.StartsWith( "." ) )
        {
          // Any folder whose name starts with a dot is skipped, along with everything under it.
          continue;
        }

        string dest = Path.Combine( destFolder, name );
        // The ignoreExceptions flag is passed on, so one setting covers the whole tree.
        CopyFolder( folder, dest, ignoreExceptions );
      }
    }
  }
}
