using System.Diagnostics;



namespace Dratavo.FenlaLia.Common
{
    public class CPatchManager
    {

        public CPatchManager()
        {
        }

      

        /// <summary>
        /// Reads the executable at a fixed path; GetVersionInfo throws FileNotFoundException if
        /// that file does not exist.
        /// </summary>
        public string GetGameVersion()
        {
            FileVersionInfo theinfo = FileVersionInfo.GetVersionInfo(@"F:\World of Warcraft\Wow.exe");
            return theinfo.FileVersion;
        }

    }
}
