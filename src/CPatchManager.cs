using System.Diagnostics;



namespace Dratavo.FenlaLia.Common
{
    public class CPatchManager
    {

        public CPatchManager()
        {
        }

      

        /// <summary>
        /// Reads the file version of the game's executable; GetVersionInfo throws
        /// FileNotFoundException if that file does not exist.
        /// </summary>
        public string GetGameVersion(string executablePath)
        {
            return FileVersionInfo.GetVersionInfo(executablePath).FileVersion;
        }

    }
}
