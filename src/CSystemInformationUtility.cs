/*
 * Collects readable strings about the machine and client: screen size, user settings, display DPI,
 * operating system name and the program files folder. Four of the five methods fall back to
 * "Unknown" when a value cannot be read, so callers can insert the result without checking for
 * failure. The DPI query is the only one that runs on the UI thread, through
 * CUtility.MainDispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

using Dratavo.FenlaLia.Common.Properties;

namespace Dratavo.FenlaLia.Common
{
    public static class CSystemInformationUtility
    {
        #region Methods
        
        /// <summary>
        /// Retrieves the display resolution
        /// </summary>
        public static string GetDisplayResolution()
        {
            try
            {
                // WPF reports these sizes in device-independent units, so on a scaled display they
                // can differ from the physical pixel count; the result reads like "1920 x 1080".
                return (System.Windows.SystemParameters.PrimaryScreenWidth + " x " + System.Windows.SystemParameters.PrimaryScreenHeight);
            }
            catch
            {
                // Any failure while reading system parameters becomes "Unknown" instead of an
                // exception.
                return "Unknown";
            }
        }

        /// <summary>
        /// Gets a user's settings
        /// </summary>
        public static string GetUserSettings()
        {
            try
            {
                // Avoid outputting these values
                List<string> settingsToAvoid = new List<string>
                {
                    "IncompatibilityAlertHistory",
                    "PublicKeyToken",
                    "Username",
                    "Password",
                    "EncryptedPassword"
                };

                // Get all the client settings
                var settings = Properties.Settings.Default.PropertyValues;
                // Gets one "Name: value" line for each setting whose name is not in the exclusion
                // list.
                List<string> setList = new List<string>();
                foreach (System.Configuration.SettingsPropertyValue val in settings)
                {
                    // Contains uses exact, case-sensitive matching against the excluded names.
                    if (!settingsToAvoid.Contains(val.Name))
                    {
                        setList.Add(val.Name + ": " + val.PropertyValue);
                        // Sorting after each add keeps the list in order, so the joined output is
                        // sorted by setting name.
                        setList.Sort();
                    }
                }

                // Returns one setting per line, or an empty string when every setting was
                // excluded.
                return string.Join(Environment.NewLine, setList.ToArray());
            }
            catch
            {
                // Any failure while reading the settings yields "Unknown".
                return "Unknown";
            }
        }

        /// <summary>
        /// Gets the system's DPI
        /// </summary>
        public static string GetSystemDpi()
        {
            //Try to get the system's dpi settings
            string systemDpi = null;

            // Run on the UI Thread due to using PresentationSource.FromVisual(Window.Main), which requires dispatcher-level access
            CUtility.MainDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    try
                    {
                        // TransformToDevice maps device-independent units to device pixels; its
                        // M11 and M22 entries are the horizontal and vertical scale factors.
                        System.Windows.Media.Matrix matrix = System.Windows.PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow).CompositionTarget.TransformToDevice;
                        // WPF's base is 96 dpi, so a scale factor of 1.25 gives 120 dpi.
                        double dpiX = (matrix.M11 * 96d);
                        double dpiY = (matrix.M22 * 96d);

                        systemDpi = dpiX + " dpi, " + dpiY + " dpi";
                    }
                    catch
                    {
                        /* Nothing to do */
                    }
                }));

            // Invoke is synchronous, so the delegate has finished by this point; null means it
            // threw, for example when there is no main window yet.
            if (systemDpi != null)
                return systemDpi;

            return "Unknown";
        }

        /// <summary>
        /// Gets the operating system's name
        /// </summary>
        public static string GetOperatingSystemName()
        {
            string operatingSystem = null;
            int majorVersion;
            int minorVersion;

            OperatingSystem osInfo = System.Environment.OSVersion;

            switch (osInfo.Platform)
            {
                case PlatformID.Win32NT:
                    // Example: version 6.1 gives "Windows 7", while 6.2 or later matches no inner
                    // case, stays null and ends as "Unknown"; major 10 takes the default branch.
                    majorVersion = osInfo.Version.Major;
                    switch (majorVersion)
                    {
                        // NT 3.51
                        case 3:
                            operatingSystem = "Windows NT 3.51";
                            break;

                        // NT 4.0
                        case 4:
                            operatingSystem = "Windows NT 4.0";
                            break;

                        // 2000 / XP
                        case 5:
                            minorVersion = osInfo.Version.Minor;
                            switch (minorVersion)
                            {
                                case 0:
                                    operatingSystem = "Windows 2000";
                                    break;

                                case 1:
                                    operatingSystem = "Windows XP";
                                    break;

                                case 2:
                                    operatingSystem = "Windows 2003";
                                    break;
                            }
                            break;

                        // Vista and 7
                        case 6:
                            minorVersion = osInfo.Version.Minor;
                            switch (minorVersion)
                            {
                                case 0:
                                    operatingSystem = "Windows Vista";
                                    break;

                                case 1:
                                    operatingSystem = "Windows 7";
                                    break;
                            }
                            break;

                        // Reached for NT major versions other than 3 through 6.
                        default:
                            operatingSystem = "Unknown Win32NT Windows";
                            break;
                    }
                    break;

                case PlatformID.Win32Windows:
                    // 95, 98 and ME all report major version 4; the minor version tells them apart.
                    minorVersion = osInfo.Version.Minor;
                    switch (minorVersion)
                    {
                        case 0:
                            // Minor 0 is 95, 10 is 98 and 90 is ME; any other minor value falls to
                            // the default.
                            operatingSystem = "Windows 95";
                            break;
                        case 10:
                            if (osInfo.Version.Revision.ToString() == "2222A")
                                operatingSystem = "Windows 98 Second Edition";
                            else operatingSystem = "Windows 98";
                            break;
                        case 90:
                            operatingSystem = "Windows ME";
                            break;
                        default:
                            operatingSystem = "Unknown Win32 Windows";
                            break;
                    }
                    break;

                case PlatformID.Win32S:
                    // Win32s on 16-bit Windows
                    break;

                case PlatformID.WinCE:
                    // Windows CE
                    break;

                case PlatformID.Unix:
                    // Unix / Linux / Mac / Solaris
                    break;
            }

            // Covers Win32S, WinCE, Unix, NT minor versions with no case, and any platform not
            // listed.
            if (operatingSystem == null)
                operatingSystem = "Unknown";

            return operatingSystem;
        }

        /// <summary>
        /// Returns the value of %programfiles%
        /// </summary>
        public static string GetProgramFilesFolder()
        {
            // This variable exists on 64-bit Windows and names the 32-bit program folder; where it
            // is absent, the plain ProgramFiles value is returned.
            string environment = System.Environment.GetEnvironmentVariable("ProgramFiles(x86)");

            if (environment != null)
                return environment;

            // Returns null if neither variable is set.
            return System.Environment.GetEnvironmentVariable("ProgramFiles");
        }
        #endregion
    }
}
