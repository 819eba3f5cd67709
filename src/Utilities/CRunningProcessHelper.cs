/*
 * Detects running programs known to conflict with this application and builds the warning text
 * shown for them. CIncompatibleProcess describes one conflicting program and matches it against a
 * Process by name or by window title. CRunningProcessHelper holds a fixed list of these
 * descriptions, filters it by warning frequency and compatibility level, and walks all running
 * processes to find matches. GetIncompatiblityMessage then joins their messages and uses a stored
 * alert history so that some warnings appear only once.
 */
namespace Dratavo.FenlaLia.Common.Utilities
{
    using Dratavo.FenlaLia.Common.Properties;
    using Dratavo.FenlaLia.Enumerations;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

    //--------------------------------------
    // INCOMPATIBLE PROCESS
    //--------------------------------------
    public class CIncompatibleProcess
    {
        /// <summary>
        /// Identifier is the key used for deduplication and for the alert history, while
        /// LongIdentifier is not read by the matching code.
        /// </summary>
        public string Identifier { get; set; }
        public string LongIdentifier { get; set; }
        /// <summary>
        /// Both arrays are compared against lowercased process data, so entries must be written in
        /// lowercase to match at all.
        /// </summary>
        public string[] ProcessNames { get; set; }
        public string[] MainWindowTitles { get; set; }
        public string Message { get; set; }
        public EWarningFrequency WarningFrequency { get; set; }
        public ECompatibilityLevel CompatibilityLevel { get; set; }

        /// <summary>
        /// A process matches first by exact name, then by any title that is a prefix of its
        /// lowercased main window title, and a null array or null process value skips that test.
        /// Process names carry no .exe extension, so ProcessNames lists bare names. Reading these
        /// properties can throw InvalidOperationException once the process has exited, and the
        /// caller catches that. Example: a window titled "Sample Tool - Main" lowercases to "sample
        /// tool - main", which starts with "sample tool" and so matches.
        /// </summary>
        public bool IsMatch(Process process)
        {
            if ((ProcessNames != null) && (process.ProcessName != null) && ProcessNames.Contains(process.ProcessName.ToLowerInvariant()))
            {
                return true;
            }
            if ((MainWindowTitles != null) && (process.MainWindowTitle != null))
            {
                foreach (string title in MainWindowTitles)
                {
                    if (process.MainWindowTitle.ToLowerInvariant().StartsWith(title))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }

    //--------------------------------------
    // RUNNING PROCESS HELPER
    //--------------------------------------
    public static class CRunningProcessHelper
    {
        /// <summary>
        /// Filled once by the static constructor and not changed afterwards in this class. Its
        /// order is the order in which entries are tested against each process.
        /// </summary>
        private static readonly List<CIncompatibleProcess> _incompatibleProcesses;

        /// <summary>
        /// Each entry sets either ProcessNames or MainWindowTitles, so it is matched by only one of
        /// the two tests in IsMatch. WarningFrequency and CompatibilityLevel are flag values that
        /// GetIncompatibleProcesses tests with a bitwise AND.
        /// </summary>
        static CRunningProcessHelper()
        {
            // ESET Nod32
            _incompatibleProcesses = new List<CIncompatibleProcess>();
            _incompatibleProcesses.Add(new CIncompatibleProcess
            {
                Identifier = "eset",
                WarningFrequency = EWarningFrequency.ProcessStarted,
                CompatibilityLevel = ECompatibilityLevel.Caution | ECompatibilityLevel.Warning,
                LongIdentifier = "ESET NOD32",
                ProcessNames = new string[] { "ekrn", "egui" },
                Message = "ESET NOD32 Antivirus" + Environment.NewLine +
                        "This application has potential compatibility issues with FenlaLia v4, including high CPU usage and Internet connection blocking. " + Environment.NewLine + Environment.NewLine +
                        "If you experience any startup, connectivity or performance issues, please visit our ESET support thread on the FenlaLia v4 support forum (Help->Support Forum)." + Environment.NewLine + Environment.NewLine +
                        "You can also visit the forum directly at: http://clientforum.example"
            });

            // MMOUI Minion
            _incompatibleProcesses.Add(new CIncompatibleProcess
            {
                Identifier = "minion",
                WarningFrequency = EWarningFrequency.ProcessStarted,
                CompatibilityLevel = ECompatibilityLevel.Alert,
                LongIdentifier = "MMOUI Minion",
                MainWindowTitles = new string[] { "mmoui minion" },
                Message = "MMOUI Minion" + Environment.NewLine +
                        "This application has known compatibility issues with FenlaLia v4, including file locking and file permissions. " + Environment.NewLine + Environment.NewLine +
                        "If you experience any issues while installing or updating addons, please exit the FenlaLia, exit MMOUI Minion, and re-launch the FenlaLia."
            });

            // Kaspersky
            _incompatibleProcesses.Add(new CIncompatibleProcess
            {
                Identifier = "kaspersky",
                WarningFrequency = EWarningFrequency.ProcessRunningOnStartup,
                CompatibilityLevel = ECompatibilityLevel.Caution | ECompatibilityLevel.Warning,
                LongIdentifier = "Kaspersky",
                ProcessNames = new string[] { "avp", "kavss", "kavsvc" },
                Message = "Kaspersky Antivirus or Kaspersky Internet Security" + Environment.NewLine +
                        "This application has potential compatibility issues with FenlaLia v4, including false virus identification, and Internet connection blocking. " + Environment.NewLine + Environment.NewLine +
                        "If you experience any startup, connectivity or performance issues, please visit the FenlaLia v4 support forum (Help->Support Forum)." + Environment.NewLine +
                        "You can also visit the forum directly at: http://clientforum.example"
            });

            // Comodo
            _incompatibleProcesses.Add(new CIncompatibleProcess
            {
                Identifier = "comodo",
                WarningFrequency = EWarningFrequency.ProcessStarted,
                CompatibilityLevel = ECompatibilityLevel.Caution | ECompatibilityLevel.Warning,
                LongIdentifier = "Comodo Antivirus",
                ProcessNames = new string[] { "cfp", "cmdagent" },
                Message = "Comodo Antivirus or Comodo Internet Security " + Environment.NewLine +
                        "This application has potential compatibility issues with FenlaLia v4, including crashes, false virus identification, and Internet connection blocking. " + Environment.NewLine + Environment.NewLine +
                        "If you experience any startup, connectivity or performance issues, please visit the FenlaLia v4 support forum (Help->Support Forum)." + Environment.NewLine +
                        "You can also visit the forum directly at: http://clientforum.example"
            });

            // AVG
            _incompatibleProcesses.Add(new CIncompatibleProcess
            {
                Identifier = "avg",
                WarningFrequency = EWarningFrequency.ProcessStarted,
                CompatibilityLevel = ECompatibilityLevel.Caution | ECompatibilityLevel.Warning,
                LongIdentifier = "AVG Anti-Virus",
                ProcessNames = new string[] { "avgtray", "avgcsrvx", "avgchsvx", "avgcsrvx" },
                Message = "AVG Anti-Virus" + Environment.NewLine +
                        "This application has potential compatibility issues with FenlaLia v4, including crashes, false virus identification, and Internet connection blocking. " + Environment.NewLine + Environment.NewLine +
                        "If you experience any startup, connectivity or performance issues, please visit the FenlaLia v4 support forum (Help->Support Forum)." + Environment.NewLine +
                        "You can also visit the forum directly at: http://clientforum.example"
            });
        }

        /// <summary>
        /// Passes EWarningFrequency.All together with the union of the three levels the entries
        /// use, so the level filter keeps every listed entry.
        /// </summary>
        public static List<CIncompatibleProcess> GetAllIncompatibleProcesses()
        {
            return GetIncompatibleProcesses(EWarningFrequency.All, ECompatibilityLevel.Caution | ECompatibilityLevel.Warning | ECompatibilityLevel.Alert);
        }

        /// <summary>
        /// Returns the matching entries in the order they are first found while walking the
        /// processes, each entry at most once. An entry is tested only if its level and its
        /// frequency each share at least one bit with the requested flags. If listing or walking
        /// the processes fails, the outer catch returns whatever was found up to that point, which
        /// may be an empty list.
        /// </summary>
        public static List<CIncompatibleProcess> GetIncompatibleProcesses(EWarningFrequency warningFrequency, ECompatibilityLevel compatibilityLevel)
        {
            List<CIncompatibleProcess> incompatibleProcesses = new List<CIncompatibleProcess>();
            try
            {
                Process[] processList = Process.GetProcesses();
                // check for incompatibilities
                foreach (Process process in processList)
                {
                    // check if they are running processes which are incompatible
                    foreach (CIncompatibleProcess incompatibleProcess in _incompatibleProcesses)
                    {
                        // check flags
                        if (((compatibilityLevel & incompatibleProcess.CompatibilityLevel) == 0) || ((warningFrequency & incompatibleProcess.WarningFrequency) == 0))
                        {
                            // For example, a request for ECompatibilityLevel.Alert alone passes
                            // only entries whose level has a bit in common with Alert.
                            continue;
                        }

                        // check if we already found this issue
                        if (incompatibleProcesses.Exists(p => (p.Identifier == incompatibleProcess.Identifier)))
                        {
                            // Skipping entries already found stops a second matching process, such
                            // as another listed name of the same program, from adding the entry
                            // twice.
                            continue;
                        }

                        // Parse the process to determine if it is a match
                        try
                        {
                            if (incompatibleProcess.IsMatch(process))
                            {
                                incompatibleProcesses.Add(incompatibleProcess);
                            }
                        }
                        catch (InvalidOperationException)
                        {
                            // A process that exited while the list is walked has no name; only it is skipped.
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
            return incompatibleProcesses;
        }

        /// <summary>
        /// Builds one text from the matches, with each message followed by a blank line, or returns
        /// null when nothing matches. For ProcessStarted entries, any request other than All shows
        /// the message only the first time its Identifier is seen and records it in
        /// Settings.Default.IncompatibilityAlertHistory. With All, the history is neither read nor
        /// updated, so every match is shown.
        /// </summary>
        public static string GetIncompatiblityMessage(EWarningFrequency warningFrequency, ECompatibilityLevel flags)
        {
            var processes = GetIncompatibleProcesses(warningFrequency, flags);
            if (processes.Count == 0)
            {
                return null;
            }

            string message = String.Empty;
            foreach (var process in processes)
            {
                // check if we should display a warning based on the process warning frequency
                if ((process.WarningFrequency == EWarningFrequency.ProcessStarted) && (warningFrequency != EWarningFrequency.All))
                {
                    // Example: the first non-All call that matches such an entry adds its
                    // identifier and includes the message, and a later call finds the identifier
                    // and leaves the message out.
                    if (Settings.Default.IncompatibilityAlertHistory.Contains(process.Identifier))
                    {
                        continue;
                    }

                    Settings.Default.IncompatibilityAlertHistory.Add(process.Identifier);
                }

                // add the message
                message += process.Message + Environment.NewLine + Environment.NewLine;
            }
            // Every match may already be in the alert history; that too is nothing to warn about.
            return message.Length == 0 ? null : message;
        }
    }
}
