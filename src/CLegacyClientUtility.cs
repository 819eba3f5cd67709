/*
 * Decides whether to offer removing an older v3 install of the client, and can start that
 * install's uninstaller. OfferUninstallation combines three conditions: this is the first run, the
 * offer is not already recorded in the IncompatibilityAlertHistory setting, and both the v3
 * registry key and the v3 program files exist. The static constructor must run first so that this
 * setting's collection exists.
 */
using System;
using System.IO;
using System.Collections.Specialized;

using Microsoft.Win32;

using Dratavo.FenlaLia.Common.Properties;

namespace Dratavo.FenlaLia.Common
{
    public static class CLegacyClientUtility
    {
        /// <summary>
        /// Marker string kept in IncompatibilityAlertHistory to record that the uninstall offer has
        /// already been made.
        /// </summary>
        private const string v3UninstallKey = "v3UninstallOffering";

        /// <summary>
        /// A static constructor runs before any member of the class is used, so the Contains and
        /// Add calls in OfferUninstallation never see a null collection.
        /// </summary>
        static CLegacyClientUtility()
        {
            // Need this initialized or else the logic doesn't work.
            if (Settings.Default.IncompatibilityAlertHistory == null)
            {
                Settings.Default.IncompatibilityAlertHistory = new StringCollection();
            }
        }

        public static bool LaunchV3Uninstaller()
        {
            try
            {
                // Any failure, such as a missing file or a refused start, makes this return false
                // instead of throwing.
                System.Diagnostics.Process.Start(V3UninstallerPath);
                return true;
            }
            catch
            {
                // Don't care what went wrong, v3 uninstaller is not cared about
                return false;
            }
        }

        public static bool OfferUninstallation
        {
            get
            {
                // Must be first run
                if (!CDeploymentUtility.IsFirstRun)
                {
                    // Not first run; don't care...
                    return false;
                }

                // A recorded marker wins over the other checks: once present, the property is
                // false for the rest of the run.
                if (Settings.Default.IncompatibilityAlertHistory.Contains(v3UninstallKey))
                {
                    // Already displayed once
                    return false;
                }

                // Never displayed, show
                Settings.Default.IncompatibilityAlertHistory.Add(v3UninstallKey);

                // The marker was added just above, before these checks, so every later read
                // returns false even when this first read also returns false.
                return (HasV3RegistryKey && HasV3Uninstaller);
            }
        }

        private static string V3ExecutablePath
        {
            get { return Path.Combine(CSystemInformationUtility.GetProgramFilesFolder(), @"Dratavo\FenlaLia.exe"); }
        }

        private static string V3UninstallerPath
        {
            get { return Path.Combine(CSystemInformationUtility.GetProgramFilesFolder(), @"Dratavo\Uninstall.exe"); }
        }

        private static bool HasV3Uninstaller
        {
            get
            {
                bool ret = false;

                try
                {
                    // Both files must exist; an uninstaller without the executable does not count
                    // as an install.
                    ret = (File.Exists(V3ExecutablePath) && File.Exists(V3UninstallerPath));
                }
                catch (UnauthorizedAccessException e)
                {
                    Logger.Log("CLegacyClientUtility - HasV3Uninstaller UnauthorizedAccessException! Details: {0}", ELogLevel.Error, e.CompleteDetails());
                }
                catch (Exception e)
                {
                    Logger.Log("CLegacyClientUtility - HasV3Uninstaller Unknown Exception! Details: {0}", ELogLevel.Error, e.CompleteDetails());
                }

                return ret;
            }
        }

        private static bool HasV3RegistryKey
        {
            get
            {
                bool ret = false;

                try
                {
                    // Opened read-only; OpenSubKey returns null when the key is missing, which
                    // leaves the result false.
                    RegistryKey v3Key = Registry.CurrentUser.OpenSubKey(@"Software\Dratavo\FenlaLia", false);
                    if (v3Key != null)
                    {
                        // Only the key's existence matters, so the handle is closed right away.
                        v3Key.Close();
                        ret = true;
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    Logger.Log("CLegacyClientUtility - HasV3RegistryKey UnauthorizedAccessException! Details: {0}", ELogLevel.Error, e.CompleteDetails());
                }
                catch (Exception e)
                {
                    Logger.Log("CLegacyClientUtility - HasV3RegistryKey Unknown Exception! Details: {0}", ELogLevel.Error, e.CompleteDetails());
                }

                return ret;
            }
        }
    }
}
