using System;
using System.Linq;
using Dratavo.FenlaLia.Common.Properties;
using System.IO;
using System.Deployment.Application;
using System.Xml;
using System.ComponentModel;

namespace Dratavo.FenlaLia.Common
{
    public static class CCommandProcessor
    {
        #region Methods
        
        /// <summary>
        /// Processes a command-line command, determines if this command should promote a new window/application instance or just exit the app
        /// </summary>
        /// <param name="command"></param>
        /// <returns>True if a new window or application instance should be displayed; otherwise, false.</returns>
        public static bool ProcessCommand(string[] command)
        {
            // No command line at all means a normal start, so the window is shown.
            if (command == null)
                return true;

            // Setting a flag to not launch the gui when we dont have more than 1 option if the first option
            // contains the base Executable name. This is because ClickOnce will always prepend the Executable name,
            // which is indistinguishable from '--systray' in arg settings.
            if ((command.Length == 1) && (command[0].ToLowerInvariant().Contains(CDeploymentUtility.StartupFilename.ToLowerInvariant())))
                return false;

            try
            {
                // Joining with single spaces rebuilds a path that the shell split into several
                // arguments.
                string argument = string.Join(" ", command);

                // An empty command is only logged. It falls through to file handling, fails
                // File.Exists and still returns true.
                if (string.IsNullOrEmpty(argument))
                    Logger.Log("CommandProcessor: Unable to process command. Command is empty.", ELogLevel.Error);

                return ProcessGeneralCommand(argument);
            }
            catch (Exception ex)
            {
                // Any exception while handling a command means no window is shown.
                Logger.Log("CommandProcessor: Unhandled exception has occurred. Details: {0}", ELogLevel.Error, ex.CompleteDetails());
                return false;
            }
        }

        /// <summary>
        /// Processes general commands that can be in the following formats:
        /// dratavo://host/path
        /// file://C:\filename.exe
        /// C:\filename.exe
        /// </summary>
        /// <param name="argument">Agrument to be processed</param>
        /// <returns>True if the calling app should be shown</returns>
        private static bool ProcessGeneralCommand(string argument)
        {
            // Decode argument string if it is already encoded
            try { argument = System.Uri.UnescapeDataString(argument); }
            catch { }

            // Lowercased before matching so the prefix tests ignore case. Handlers also receive
            // the lowercased text, including paths and URLs.
            argument = argument.ToLowerInvariant().Trim();

            // Exact match only. Any extra text makes the argument fall through to file handling.
            if (argument == "/addonupdatecheck")
            {
                ProcessAddonUpdateCheckCommand();
                return false;
            }

            // The trailing space is part of the prefix, so "/launch" on its own is treated as a
            // file path.
            if (argument.StartsWith("/launch "))
            {
                ProcessLaunchCommand(argument);
                return false;
            }

            // Returns true as soon as the download starts. The package is processed later, in
            // WebClient_DownloadFileCompleted.
            if (argument.StartsWith("dratavo://"))
            {
                ProcessHttpCommand(argument);
                return true;
            }

            // Anything unrecognised is taken as a local path.
            ProcessFileCommand(argument);
            return true;
        }

        private static void ProcessAddonUpdateCheckCommand()
        {
            CGameInstanceDatabase.Instance.CheckForUpdates();
        }

        private static void ProcessLaunchCommand(string command)
        {
            // Get destination url
            string launchUrl = command.Substring(command.EndingIndexOf("/launch") - 1);
            // The Uri constructor throws UriFormatException on a malformed remainder.
            // ProcessCommand catches it and returns false.
            Uri commandUri = new Uri(launchUrl);

            CLinkUtility.LaunchWebsite(commandUri.ToString());
        }

        private static void ProcessHttpCommand(string command)
        {
            Logger.Log("CommandProcessor: Processing Http command '{0}'", ELogLevel.Debug, command);

            // The request goes out over plain http, built from the remainder after the custom
            // scheme.
            Uri downloadUri = new Uri("http://" + command.Substring(command.EndingIndexOf("dratavo://") - 1));
            // 10-second timeout, shorter than the 30 seconds of the parameterless overload.
            Dratavo.Net.WebClientWithTimeout client = CHttpUtility.GetWebClient(10);

            string download = CUtility.GetNextTempfile(".ccip");

            client.DownloadFileCompleted += WebClient_DownloadFileCompleted;
            // The temp path is passed both as the target and as the user state, so the completion
            // handler knows which file to parse.
            client.DownloadFileAsync(downloadUri, download, download);
        }

        private static void ProcessFileCommand(string command)
        {
            string filename = null;

            if (command.Contains("file://"))
                filename = command.Substring(command.EndingIndexOf("file://") - 1);
            else
                filename = command;

            Logger.Log("CommandProcessor: Processing file command '{0}'. Filename is '{1}'.", ELogLevel.Debug, command, filename);

            // A missing file is only logged. The caller still returns true.
            if (File.Exists(filename))
                ProcessCCIPFile(filename);
            else
                Logger.Log("CommandProcessor: Failed to process command '{0}'! File not found!", ELogLevel.Error, command);
        }

        /// <summary>
        /// Processes a CCIP package file to install all addons included in the file.
        /// The ccip file should be formatted as an xml document with a package base node.
        /// Each project node carries the addon id in its id attribute and may carry
        /// a specific addon file id in its file attribute. An example xml
        /// document contents can be found below.
        /// <![CDATA[<package>
        ///  <project id='23204' file='28402'/>
        ///  <project id='6804' />
        ///</package>]]>
        /// </summary>
        /// <param name="fullFilePath">Full path to *.CCIP file ending with the file extension.</param>
        private static void ProcessCCIPFile(string fullFilePath)
        {
            Logger.Log("CommandProcessor: Processing CCIP file '{0}'", ELogLevel.Debug, fullFilePath);
            string filedata = null;
            try
            {
                // Read the contents of the file.
                using (StreamReader sr = new StreamReader(fullFilePath))
                {
                    filedata = sr.ReadToEnd();
                    sr.Close();
                }

                // Parse the xml document.
                XmlDocument packageFile = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the package are never
                // fetched.
                packageFile.XmlResolver = null;
                packageFile.InnerXml = filedata;

                // Matches only a root element named exactly "package". If it is missing,
                // packageNode is null and the next line throws into the catch below.
                XmlNode packageNode = packageFile.SelectSingleNode("package");
                XmlNodeList packageList = packageNode.SelectNodes("project");

                foreach (XmlNode element in packageList)
                {
                    if (element == null)
                    {
                        Logger.Log("CommandProcessor: Invalid package file '{0}'", ELogLevel.Error, filedata);
                        return;
                    }

                    // "id" is required. A missing attribute or a non-integer value throws, which
                    // stops the remaining projects, while projects already installed stay
                    // installed.
                    int projectID = int.Parse(element.Attributes["id"].Value);
                    int? fileID = null;
                    // "file" is optional. A null fileID means no specific file was requested.
                    if(element.Attributes["file"] != null)
                        fileID = int.Parse(element.Attributes["file"].Value);

                    CGameInstanceDatabase.Instance.InstallPackageFromCommand(projectID, fileID);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("CommandProcessor! Failed to process CCIP file '{0}'! Details: {1}", ELogLevel.Error, fullFilePath, ex.CompleteDetails());
            }
        }
        #endregion

        #region Event Handlers
        
        /// <summary>
        /// Runs when the download started in ProcessHttpCommand completes. Exceptions are logged
        /// and swallowed because nothing above this handler can catch them.
        /// </summary>
        private static void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                Dratavo.Net.WebClientWithTimeout client = (Dratavo.Net.WebClientWithTimeout)sender;
                // Disposed first so the client is released on every exit path below.
                client.Dispose();
                if (e.Cancelled)
                {
                    Logger.Log("CommandProcessor: Download cancelled for CCIP file at: {0}", ELogLevel.Error, client.BaseAddress);

                    // Progress dialog handles UI-related info, so we don't need to do anything down here
                    return;
                }

                if (e.Error != null)
                {
                    Logger.Log("CommandProcessor: Unable to download CCIP file from '{0}'", ELogLevel.Error, client.BaseAddress);

                    // Progress dialog handles UI-related info, so we don't need to do anything down here
                    return;
                }

                // The temp path passed as user state to DownloadFileAsync.
                string fullFilename = (string)e.UserState;
                if (File.Exists(fullFilename))
                    ProcessCCIPFile(fullFilename);
                else
                    Logger.Log("CommandProcessor: File not found '{0}'", ELogLevel.Error, fullFilename);
            }
            catch (Exception ex)
            {
                Logger.Log("CommandProcessor: Unknown exception occured while downloading CCIP file. Details: {0}", ELogLevel.Error, ex.CompleteDetails());
            }
        }
        #endregion
    }
}
