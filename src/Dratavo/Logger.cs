using System;
using System.Globalization;
using System.IO;

namespace Dratavo
{
    /// <summary>
    /// Appends one line per entry, "[yyyy-MM-dd HH:mm:ss] LEVEL: message", to FenlaLia.log in the
    /// client's data folder (the same path as CUtility.DataPath, computed here so logging never
    /// depends on CUtility).
    /// </summary>
    public static class Logger
    {
        private static readonly object _sync = new object();
        private static readonly string _logFolder = Path.Combine(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dratavo"), "FenlaLia");
        private static readonly string _logFile = Path.Combine(_logFolder, "FenlaLia.log");

        public static void Log(string message)
        {
            Write("INFO", message, null);
        }

        public static void Log(string format, ELogLevel level, params object[] args)
        {
            Write(level.ToString().ToUpperInvariant(), format, args);
        }

        public static void Log(string format, Dratavo.FenlaLia.Enumerations.ELogLevel level, params object[] args)
        {
            Write(level.ToString().ToUpperInvariant(), format, args);
        }

        /// <summary>
        /// The text of the log file, or null when there is none.
        /// </summary>
        public static string GetContents()
        {
            lock (_sync)
            {
                if (!File.Exists(_logFile)) return null;
                using (FileStream stream = new FileStream(_logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private static void Write(string level, string format, object[] args)
        {
            string message = format;
            // Messages built by concatenation may hold braces, so they are formatted only with args.
            if (args != null && args.Length > 0)
            {
                try { message = string.Format(CultureInfo.InvariantCulture, format, args); }
                catch (FormatException) { message = format + " " + string.Join(", ", args); }
            }
            string line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "] " + level + ": " + message + Environment.NewLine;
            lock (_sync)
            {
                try
                {
                    Directory.CreateDirectory(_logFolder);
                    File.AppendAllText(_logFile, line);
                }
                catch { }
            }
        }
    }
}
