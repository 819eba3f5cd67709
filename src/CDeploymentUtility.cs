/*
 * Describes the ClickOnce deployment's identity and the per-user file locations it touches, and
 * manages shortcut files built from them. DeploymentUrl and AppID combine into ShortcutContents,
 * which FindBestStartMenuShortcut matches against Start menu .appref-ms files so that
 * CreateDesktopShortcut can copy the right one to the desktop. The startup setting is kept as an
 * empty marker file in the Startup folder. Before setting it, AddShortcutToStartupGroup clears the
 * legacy marker and the older copied shortcut. Deployment queries give false when the application
 * is not network-deployed or the API throws, and most file operations log or swallow their
 * exceptions instead of passing them on.
 */
using System;
using System.Collections.Generic;
using System.Deployment.Application;
using System.IO;
using System.Linq;
using System.Security.Policy;
using System.Text.RegularExpressions;
using Dratavo.Extensions;

namespace Dratavo.FenlaLia.Common
{
    // This class acts as a static map to the various deployment locations on the end user's computer.
    public static class CDeploymentUtility
    {
        public const string LivePublicKeyToken = "eee711038731a406";
        public const string TestPublicKeyToken = "0000000000000000";
        public const string LiveDeploymentUrl = "http://clientupdate.example/FenlaLia.application";
        public const string TestDeploymentUrl = "http://testclient.example/FenlaLia.application";
        /// <summary>
        /// The {0} slot receives the public key token, and the result is the application identity
        /// that follows the '#' in a shortcut file.
        /// </summary>
        private const string AppIDFormat = "FenlaLia.application, Culture=neutral, PublicKeyToken={0}, processorArchitecture=msil";

        /// <summary>
        /// Matches "FenlaLia.appref-ms" and numbered or dashed copies such as "FenlaLia -
        /// 1.appref-ms", so every desktop copy is removed, not just the default name.
        /// </summary>
        private static Regex _desktopShortcutExpression = new Regex(@"FenlaLia([ \-0-9]*?)\.appref-ms", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        #region Public Members
        /// <summary>
        /// Contacts the update location only when network-deployed. Any exception from the check,
        /// such as having no connection, becomes false, so callers cannot tell an up-to-date copy
        /// from a check that failed.
        /// </summary>
        public static bool IsOutOfDate
        {
            get
            {
                if (!IsNetworkDeployed) return false;
                try { return ApplicationDeployment.CurrentDeployment.CheckForUpdate(false); }
                catch { return false; }
            }
        }
        public static bool IsFirstRun
        {
            get { return IsNetworkDeployed && ApplicationDeployment.CurrentDeployment.IsFirstRun; }
        }
        /// <summary>
        /// Wraps the deployment API in a try so other members can call it without their own guard;
        /// an exception counts as not network-deployed.
        /// </summary>
        public static bool IsNetworkDeployed
        {
            get
            {
                try { return ApplicationDeployment.IsNetworkDeployed; }
                catch { return false; }
            }
        }
        public static string ShortcutFilename { get { return "FenlaLia.appref-ms"; } }
        /// <summary>
        /// A shortcut file's whole text is the deployment URL, a '#', then the application
        /// identity. FindBestStartMenuShortcut compares entire file contents to this string, so
        /// extra whitespace or a different URL makes a file not match.
        /// </summary>
        public static string ShortcutContents { get { return DeploymentUrl + "#" + AppID; } }
        /// <summary>
        /// Always built from the live token, whichever deployment URL is in use.
        /// </summary>
        public static string AppID { get { return AppIDFormat.FormatWith(LivePublicKeyToken); } }
        public static string DefaultStartMenuShortcutPath { get { return Path.Combine(StartMenuShortcutRootPath, ShortcutFilename); } }
        public static string DesktopShortcutPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), ShortcutFilename); } }
        public static string StartMenuShortcutRootPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), @"Dratavo\"); } }
        public static string StartupFilename { get { return "FenlaLiaStartup.ccip"; } }
        public static string LegacyStartupFilename { get { return "FenlaLiaStartup.ccipm"; } }

        private static string _deploymentUrl;
        public static string DeploymentUrl
        {
            get
            {
                // Read once and cached for the rest of the process: the deployment's update
                // location when network-deployed, otherwise the live URL.
                if (_deploymentUrl == null)
                {
                    if (IsNetworkDeployed) _deploymentUrl = ApplicationDeployment.CurrentDeployment.UpdateLocation.ToString();
                    else _deploymentUrl = LiveDeploymentUrl;
                }

                return _deploymentUrl;
            }
        }

        /// <summary>
        /// Deletes the marker file under its older extension from the Startup folder. Any error is
        /// ignored, so the startup setup that calls this carries on.
        /// </summary>
        private static void RemoveLegacyStartupFile()
        {
            try
            {
                string startupFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), LegacyStartupFilename);
                FileInfo file = new FileInfo(startupFilePath);

                if(file.Exists)
                {
                    file.Delete();
                }
            }
            catch {
                // let these fail...
            }
        }

        /// <summary>
        /// True makes sure a desktop shortcut exists. False removes every desktop file that the
        /// shortcut pattern matches, including numbered copies.
        /// </summary>
        public static void AddShortcutToDesktop(bool isEnabled)
        {
            if(isEnabled)
            {
                CreateDesktopShortcut();
            }
            else
            {
                DeleteDesktopShortcut();
            }
        }

        private static void DeleteDesktopShortcut()
        {
            try
            {
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                // Lists every desktop file and tests each name against the pattern. The try
                // encloses the whole loop, so one file that cannot be deleted stops the remaining
                // deletions and is logged.
                FileInfo[] files = new DirectoryInfo(desktopPath).GetFiles();
                foreach(var file in files)
                {
                    if(_desktopShortcutExpression.Match(file.Name).Success)
                    {
                        file.Delete();
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Log("CDeploymentUtility - Unable to delete desktop shortcut. Details: {0}", Enumerations.ELogLevel.Error, ex.CompleteDetails());
            }
        }
        /// <summary>
        /// Returns the first .appref-ms in the Start menu folder whose full text equals
        /// ShortcutContents, so a renamed shortcut for this deployment is still found. When the
        /// folder is missing or empty, or nothing matches, it returns the default path, which may
        /// not exist, so callers check it.
        /// </summary>
        private static string FindBestStartMenuShortcut()
        {
            DirectoryInfo directory = new DirectoryInfo(StartMenuShortcutRootPath);
            if(!directory.Exists) return DefaultStartMenuShortcutPath;

            var files = directory.GetFiles("*.appref-ms");
            if(files.Length == 0) return DefaultStartMenuShortcutPath;

            foreach(var dratavoShortcutFile in files)
            {
                // Opening the file happens outside the inner try, so an error there leaves this
                // method and reaches the caller's handler, while a read error only skips that
                // file.
                using(StreamReader reader = new StreamReader(dratavoShortcutFile.FullName))
                {
                    try
                    {
                        string contents = reader.ReadToEnd();
                        if(contents == ShortcutContents)
                        {
                            // We found a shortcut...
                            return dratavoShortcutFile.FullName;
                        }
                    }
                    catch
                    {
                        // don't worry about it
                    }
                    finally { reader.Close(); }
                }
            }

            return DefaultStartMenuShortcutPath;
        }
        /// <summary>
        /// Leaves an existing desktop shortcut with the default name untouched and does nothing
        /// when no Start menu shortcut exists; it copies the installed shortcut rather than writing
        /// new contents.
        /// </summary>
        private static void CreateDesktopShortcut()
        {
            try
            {
                FileInfo desktopFile = new FileInfo(DesktopShortcutPath);
                if(desktopFile.Exists) return; //shortcut exists

                // Example: if the only matching Start menu shortcut has been renamed, that file is
                // copied to the desktop under the default shortcut name.
                FileInfo sourceShortcut = new FileInfo(FindBestStartMenuShortcut());
                if(!sourceShortcut.Exists) return; //no start menu shortcut!

                sourceShortcut.CopyTo(desktopFile.FullName);
            }
            catch(Exception ex)
            {
                Logger.Log("CDeploymentUtility - Unable to create desktop shortcut. Details: {0}", Enumerations.ELogLevel.Error, ex.CompleteDetails());
            }
        }

        /// <summary>
        /// True creates the empty marker file if it is absent, false deletes it if it is present,
        /// and repeating either call changes nothing. publisherName and productName are only passed
        /// on so the older copied shortcut can be removed.
        /// </summary>
        public static void AddShortcutToStartupGroup(bool isEnabled, string publisherName, string productName)
        {
            try
            {
                RemoveLegacyStartupFile();

                string startupDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                string startupFilePath = Path.Combine(startupDirectory, StartupFilename);

                FileInfo file = new FileInfo(startupFilePath);
                if(isEnabled && !file.Exists)
                {
                    // Create returns an open stream; disposing it at once releases the handle and
                    // leaves a zero-length file.
                    file.Create().Dispose();
                }
                else if(!isEnabled && file.Exists)
                {
                    file.Delete();
                }

                // Always called with false, so the older .appref-ms copy in the Startup folder is
                // removed whichever way the setting goes.
                LegacyAddShortcutToStartupGroup(false, publisherName, productName);
            }
            catch(Exception e)
            {
                Logger.Log("AddShortcutToStartupGroup Error! Message: {0}. Stack: {1}", Enumerations.ELogLevel.Error, e.Message, e.StackTrace);
            }
        }
        /// <summary>
        /// Enabling copies Programs\publisherName\productName.appref-ms into the Startup folder,
        /// but only when that source exists and no startup copy is there yet. Disabling deletes the
        /// startup copy. Nothing happens when the application is not network-deployed.
        /// </summary>
        public static void LegacyAddShortcutToStartupGroup(bool isEnabled, string publisherName, string productName)
        {
            if (!IsNetworkDeployed) return; // no shortcut to add and no shortcuts to remove...
            try
            {
                string startupDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                // Despite its name this holds the full startup shortcut file path, e.g.
                // Startup\FenlaLia.appref-ms when productName is "FenlaLia".
                startupDirectory = Path.Combine(startupDirectory, productName) + ".appref-ms";

                if (isEnabled)
                {
                    if (!File.Exists(startupDirectory))
                    {
                        string programsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                        string publisherDirectory = Path.Combine(programsDirectory, publisherName);
                        string shortcutPath = Path.Combine(publisherDirectory, productName) + ".appref-ms";

                        if(File.Exists(shortcutPath))
                            File.Copy(shortcutPath, startupDirectory);
                    }
                }
                else if (File.Exists(startupDirectory))
                {
                    File.Delete(startupDirectory);
                }
            }
            catch (Exception e)
            {
                Logger.Log("AddShortcutToStartupGroup Error! Message: {0}. Stack: {1}", Enumerations.ELogLevel.Error, e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Renders the activation context's public key token as two lowercase hex digits per byte
        /// inside braces; for example, bytes 0x0A and 0xFF give {0aff}. Returns null when there is
        /// no activation context.
        /// </summary>
        public static string GetPublicKeyTokenFromManifest()
        {
            if(AppDomain.CurrentDomain.ActivationContext == null) 
                return null;

            ApplicationSecurityInfo info = new ApplicationSecurityInfo(AppDomain.CurrentDomain.ActivationContext);
            byte[] pkt = info.ApplicationId.PublicKeyToken;

            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            for(int i = 0; i < pkt.GetLength(0); i++)
            {
                sb.Append(string.Format("{0:x2}", pkt[i]));
            }

            return "{" + sb.ToString() + "}";
        }
        /// <summary>
        /// Prefers the token from the running manifest and falls back to the stored setting when
        /// there is no activation context.
        /// </summary>
        public static string GetAssemblyToken()
        {
            if(AppDomain.CurrentDomain.ActivationContext != null)
                return GetPublicKeyTokenFromManifest();
            else
                return Properties.Settings.Default.PublicKeyToken;
        }

        /// <summary>
        /// True when the store folder was deleted or did not exist; false when the deletion threw.
        /// </summary>
        public static bool SafelyResetAppStore()
        {
            try
            {
                ResetAppStore();
                return true;
            }
            catch { return false; }
        }

        public static void ResetAppStore()
        {
            // Targets the per-user ClickOnce application store, which holds every ClickOnce
            // application installed for the user, and deletes it recursively with all its
            // contents.
            string storeDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Apps\2.0");
            if(Directory.Exists(storeDirectory))
                Directory.Delete(storeDirectory, true);
        }
        #endregion
    }
}
