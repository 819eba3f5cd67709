/*
 * Keeps the per-user registry entries that tie the install-package extension and the dratavo link
 * protocol to the running client. The static constructor scans CLSID once for an existing class
 * entry and caches its name as the deployment GUID behind a lock. ValidateFileAssociations is the
 * entry point: it creates that class entry if none was found, then checks every expected key and
 * value. If all match, it only refreshes the protocol, command and default-file keys; otherwise
 * RecreateRegistryKeys rebuilds each key in a fixed order and notifies the shell. Most failures
 * are logged and returned as FileAssociationResult values instead of being thrown.
 */
using System;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Security.AccessControl;
using Dratavo.Extensions;

namespace Dratavo.FenlaLia.Common
{
    /// <summary>
    /// Registers the install-package file type, its class entry and the "dratavo" link protocol under
    /// the current user's Software\Classes, so no machine-wide rights are needed.
    /// </summary>
    public static class CFileRegistrationUtility
    {
        /// <summary>
        /// Stored as the default value of the CLSID class entry that CreateRegistryGuid writes.
        /// </summary>
        private const string FileClassDescription = "Shell Icon Handler For FenlaLia Install Package";
        private const string InstallPackageKey = "FenlaLia.InstallPackage";
        /// <summary>
        /// Full path from the Software\Classes root, including the prog id key itself.
        /// RecreateInstallPackageRegistryKeys creates it from that root, and
        /// HasValidFileAssociations reads it from there.
        /// </summary>
        private const string InstallPackageCommandKey = @"FenlaLia.InstallPackage\shell\open\command";
        private const string InstallPackageIconKey = @"FenlaLia.InstallPackage\shellex\IconHandler";
        private const string InstallPackageDescription = "FenlaLia Install Package";
        /// <summary>
        /// Written as the class entry's IconFile value. HasValidFileAssociations compares it as an
        /// exact string, so changing it makes every existing install fail validation and get
        /// rebuilt.
        /// </summary>
        private const string IconPath = @"ClientIcons\CCIP.ico";
        private const string PrimaryFileExtensionKey = ".ccip";
        private const string CommandKeyPath = @"Applications\FenlaLia.exe\Shell\Open\Command";
        private const string OpenWithKeyPath = @".ccip\OpenWithList\FenlaLia.exe";
        /// <summary>
        /// Unlike the other paths, this one is relative to the current user hive itself, not to
        /// Software\Classes. CreateDefaultFileKeys opens it directly through Registry.CurrentUser.
        /// </summary>
        private const string DefaultFileKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.ccip";

        private const string ProtocolBindingKey = "dratavo";
        private const string ProtocolBindingIconKey = @"dratavo\DefaultIcon";
        private const string ProtocolBindingCommandKey = @"dratavo\shell\open\command";
        private const string ProtocolBindingDescerption = "URL:FenlaLia Handler";

        /// <summary>
        /// Guards _registryGuid, which CreateRegistryGuid can replace after the static constructor
        /// has set it.
        /// </summary>
        private static object _registryGuidLock;
        /// <summary>
        /// Null when no matching CLSID entry exists. Null makes ValidateFileClassKey create one,
        /// makes HasValidFileAssociations fail, and makes both recreate methods return CorruptGuid.
        /// </summary>
        private static string _registryGuid;

        /// <summary>
        /// Runs once before any member is used. FindRegistryGuid catches its own errors, so a
        /// registry failure here leaves the GUID null instead of breaking type initialization.
        /// </summary>
        static CFileRegistrationUtility()
        {
            _registryGuidLock = new object();

            lock (_registryGuidLock)
                _registryGuid = FindRegistryGuid();
        }

        /// <summary>
        /// Yields rundll32.exe dfshim.dll, ShOpenVerbExtension followed by the braced GUID and %1.
        /// It is written as the install package's open command and compared back in
        /// HasValidFileAssociations, so a new GUID makes the stored command mismatch.
        /// </summary>
        public static string InstallPackageCommand
        {
            get
            {
                return @"rundll32.exe dfshim.dll, ShOpenVerbExtension " + DeploymentGuid + @" %1";
            }
        }

        public static string DeploymentGuid
        {
            get
            {
                lock (_registryGuidLock)
                    return _registryGuid;
            }
        }

        /// <summary>
        /// Opens the classes root writable only for the methods that write. The caller owns the
        /// returned key; the writing methods close it in their finally blocks.
        /// </summary>
        private static RegistryKey GetClassesRegistryKey(bool isWriteable)
        {
            return Registry.CurrentUser.OpenSubKey(@"Software\Classes", isWriteable);
        }

        /// <summary>
        /// Formats a fresh GUID in the braced, hyphenated form used for CLSID subkey names. Each
        /// call gives a different value.
        /// </summary>
        private static string GetClassGuid()
        {
            return "{" + System.Guid.NewGuid().ToString() + "}";
        }

        /// <summary>
        /// Only creates the class entry when no GUID is cached; it does not check an existing
        /// entry's values. If CLSID cannot be created, CreateRegistryGuid logs and returns without
        /// throwing. This still reports Successful while the GUID stays null, and the later
        /// recreate steps then return CorruptGuid.
        /// </summary>
        private static FileAssociationResult ValidateFileClassKey()
        {
            if (DeploymentGuid == null)
            {
				try
				{
					CreateRegistryGuid();
				}
				catch (UnauthorizedAccessException ex)
				{
					Logger.Log("CFileRegistrationUtility - CreateRegistryGuid UnauthorizedAccessException! Details: {0}", ELogLevel.Error, ex.CompleteDetails());
					return FileAssociationResult.UnauthorizedAccess;
				}
				catch (Exception ex)
				{
					Logger.Log("CFileRegistrationUtility - CreateRegistryGuid Exception! Details: {0}", ELogLevel.Error, ex.CompleteDetails());
					return FileAssociationResult.UnhandledException;
				}
                return FileAssociationResult.Successful;
            }

            return FileAssociationResult.Successful;
        }

        /// <summary>
        /// Checks, in order, the class entry, the extension key, the prog id key, its open command
        /// and its icon handler. Any missing key or differing value returns false at once. A value
        /// of a non-string kind reads as null through the cast and so counts as a mismatch.
        /// Exceptions reach ValidateFileExtensionKey.
        /// </summary>
        private static bool HasValidFileAssociations()
        {
            if (DeploymentGuid == null)
                return false;

            RegistryKey root = GetClassesRegistryKey(false);

            RegistryKey classKey = root.OpenSubKey(@"CLSID\" + DeploymentGuid, false);
            if (classKey == null)
                return false;

            // AppId and DeploymentProviderUrl must equal the current CDeploymentUtility values
            // exactly, so a changed deployment URL forces a full rebuild.
            if ((classKey.GetValue("AppId") as string) != CDeploymentUtility.AppID)
                return false;


            if ((classKey.GetValue("DeploymentProviderUrl") as string) != CDeploymentUtility.DeploymentUrl)
                return false;


            if ((classKey.GetValue("IconFile") as string) != IconPath)
                return false;


            // The extension key must carry the same Guid as the cached class entry. Otherwise it
            // refers to some other class entry.
            classKey = root.OpenSubKey(PrimaryFileExtensionKey, false);
            if (classKey == null)
                return false;

            if ((classKey.GetValue("AppId") as string) != CDeploymentUtility.AppID)
                return false;

            if ((classKey.GetValue("DeploymentProviderUrl") as string) != CDeploymentUtility.DeploymentUrl)
                return false;

            if ((classKey.GetValue("Guid") as string) != DeploymentGuid)
                return false;


            classKey = root.OpenSubKey(InstallPackageKey, false);
            if (classKey == null)
                return false;

            classKey = root.OpenSubKey(InstallPackageCommandKey, false);
            if (classKey == null)
                return false;

            // The empty name reads the key's default value, which is where the shell looks for the
            // command line.
            if ((classKey.GetValue("") as string) != InstallPackageCommand)
                return false;

            classKey = root.OpenSubKey(InstallPackageIconKey, false);
            if (classKey == null)
                return false;

            // The icon handler's default value must be the class GUID, because that names the
            // class the shell loads for icons.
            if ((classKey.GetValue("") as string) != DeploymentGuid)
                return false;

            return true;
        }

        /// <summary>
        /// Chooses a light refresh when everything already matches and a full rebuild otherwise.
        /// The refresh path does not call NotifyShell.
        /// </summary>
        private static FileAssociationResult ValidateFileExtensionKey()
        {
            try
            {
                if (HasValidFileAssociations())
                    return UpdateRegistryKeys();

                Logger.Log("File associations are invalid, recreating...");
                return RecreateRegistryKeys();
            }
			catch (UnauthorizedAccessException ex)
			{
				Logger.Log("CFileRegistrationUtility - ValidateFileExtensionKey UnauthorizedAccessException! Details: {0}", ELogLevel.Error, ex.CompleteDetails());
                return FileAssociationResult.UnauthorizedAccess;
            }
			catch (Exception ex)
			{
				Logger.Log("CFileRegistrationUtility - ValidateFileExtensionKey Exception! Details: {0}", ELogLevel.Error, ex.CompleteDetails());
                return FileAssociationResult.UnhandledException;
			}
        }

        /// <summary>
        /// The class key step runs first because every later check and write depends on a non-null
        /// GUID.
        /// </summary>
        public static FileAssociationResult ValidateFileAssociations()
        {
            FileAssociationResult result = FileAssociationResult.Successful;

            result = ValidateFileClassKey();
            if (result != FileAssociationResult.Successful)
                return result;

            result = ValidateFileExtensionKey();
            return result;
        }

        /// <summary>
        /// Any exception from the notification becomes UnableToNotifyShell. Unlike the other
        /// methods, nothing is logged.
        /// </summary>
        public static FileAssociationResult NotifyShell()
        {
            try
            {
                CShellNotification.NotifyOfChange();
				return FileAssociationResult.Successful;
            }
            catch
            {
                return FileAssociationResult.UnableToNotifyShell;
            }
        }

        /// <summary>
        /// Opens or creates the dratavo key and its DefaultIcon and shell\open\command subkeys,
        /// then rewrites all their values. Repeated calls leave the same result. Only the classes
        /// root is closed in the finally block.
        /// </summary>
        public static FileAssociationResult RecreateProtocolRegistryKeys()
        {
            RegistryKey classKey = null;
            try
            {
                classKey = GetClassesRegistryKey(true);

                // Dratavo protocol binding
                RegistryKey dratavoBinding = classKey.OpenSubKey(ProtocolBindingKey, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.SetValue);
                if (dratavoBinding == null) // if it's not here, we need to create it
                    dratavoBinding = classKey.CreateSubKey(ProtocolBindingKey, RegistryKeyPermissionCheck.ReadWriteSubTree);

                dratavoBinding.SetValue("", ProtocolBindingDescerption);
                // An empty "URL Protocol" value is what marks this key as a link protocol handler,
                // so "dratavo:" links launch the client.
                dratavoBinding.SetValue("URL Protocol", "");

                RegistryKey bindingIcon = classKey.OpenSubKey(ProtocolBindingIconKey, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.SetValue);
                if (bindingIcon == null) // if it's not here, we need to create it
                    bindingIcon = classKey.CreateSubKey(ProtocolBindingIconKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                // The executable path serves as the protocol icon, so the shell takes the icon
                // from the client's own executable.
                bindingIcon.SetValue("", ExecutablePath);

                RegistryKey bindingCommand = classKey.OpenSubKey(ProtocolBindingCommandKey, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.SetValue);
                if (bindingCommand == null) // if it's not here, we need to create it
                    bindingCommand = classKey.CreateSubKey(ProtocolBindingCommandKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                // The quoted form is "<exe path>" "%1". The shell puts the clicked link in place
                // of %1, and the quotes keep paths with spaces together as one argument.
                bindingCommand.SetValue("", ExecutableCommandValue);
            }
			catch (UnauthorizedAccessException ex)
			{
				Logger.Log("CFileRegistrationUtility - RecreateProtocolRegistryKeys - UnauthorizedAccessException! Details: {0}", ELogLevel.Error, ex.CompleteDetails());
                return FileAssociationResult.UnauthorizedAccess;
            }
			catch (Exception ex)
			{
				Logger.Log("CFileRegistrationUtility - RecreateProtocolRegistryKeys - Exception! Details: {0}", ELogLevel.Error, ex.CompleteDetails());
				return FileAssociationResult.UnhandledException;
			}
			finally
            {
                if (classKey != null)
                    classKey.Close();
            }

            return FileAssociationResult.Successful;
        }

		/// <summary>
		/// Read from Application.ExecutablePath on each access, so moving the executable changes
		/// the values written at the next refresh.
		/// </summary>
		public static string ExecutablePath
		{
			get
			{
				return Application.ExecutablePath;
			}
		}

		public static string ExecutableCommandValue
		{
			get
			{
				return string.Format("\"{0}\" \"%1\"", Application.ExecutablePath);
			}
		}

		/// <summary>
		/// Writes the protocol keys first and stops on their failure. It then refreshes the
		/// extension's Guid, the Applications command, the OpenWithList entry and Explorer's
		/// per-user keys. On the rebuild path this runs after RecreateProtocolRegistryKeys, so the
		/// protocol keys are written twice.
		/// </summary>
		public static FileAssociationResult UpdateRegistryKeys()
		{
			FileAssociationResult result = RecreateProtocolRegistryKeys();
			if (result != FileAssociationResult.Successful)
				return result;

			RegistryKey classKey = null;
			try
			{
				classKey = GetClassesRegistryKey(true);

				// File extension key
				RegistryKey fileExtensionKey = classKey.OpenSubKey(PrimaryFileExtensionKey, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.SetValue);
				// The extension key must already exist here. On the refresh path
				// HasValidFileAssociations has found it, and on the rebuild path
				// RecreateFileExtensionRegistryKeys created it just before.
				fileExtensionKey.SetValue("Guid", DeploymentGuid);

				// Lets Open With start the executable with the chosen file passed in place of %1.
				RegistryKey commandKey = classKey.OpenSubKey(CommandKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.SetValue);
				if (commandKey == null)
					commandKey = classKey.CreateSubKey(CommandKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
				commandKey.SetValue("", ExecutableCommandValue);

				// Only the key's existence matters here; no values are written under it.
				RegistryKey openWithKey = classKey.OpenSubKey(OpenWithKeyPath);
				if (openWithKey == null)
					openWithKey = classKey.CreateSubKey(OpenWithKeyPath);

				// Update default file keys
				CreateDefaultFileKeys();
			}
			catch (UnauthorizedAccessException ex)
			{
				Logger.Log("CFileRegistrationUtility - UpdateRegistryKeys - UnauthorizedAccessException! Details: {0}", ELogLevel.Error, ex.CompleteDetails());
                return FileAssociationResult.UnauthorizedAccess;
			}
			catch (Exception ex)
			{
				Logger.Log("CFileRegistrationUtility - UpdateRegistryKeys - Exception! Details: {0}", ELogLevel.Error, ex.CompleteDetails());
                return FileAssociationResult.UnhandledException;
			}
			finally
			{
				if (classKey != null)
					classKey.Close();
			}

			return FileAssociationResult.Successful;
		}

        /// <summary>
        /// Fills Explorer's per-user FileExts entry for the extension. Every error is swallowed, so
        /// a failure here never changes UpdateRegistryKeys' result.
        /// </summary>
        private static void CreateDefaultFileKeys()
        {
            RegistryKey defaultFileKey = null;
            try
            {
                defaultFileKey = Registry.CurrentUser.OpenSubKey(DefaultFileKeyPath, true);
                if (defaultFileKey == null)
                    defaultFileKey = Registry.CurrentUser.CreateSubKey(DefaultFileKeyPath);

                RegistryKey openWithListKey = defaultFileKey.OpenSubKey("OpenWithList", true);
                if (openWithListKey == null)
                    openWithListKey = defaultFileKey.CreateSubKey("OpenWithList");
                // Lists one entry named "a" pointing at dfshim.dll, and MRUList "a" marks that
                // entry as the only one.
                openWithListKey.SetValue("a", "dfshim.dll");
                openWithListKey.SetValue("MRUList", "a");

                RegistryKey openWithProgIdsKey = defaultFileKey.OpenSubKey("OpenWithProgids", true);
                if (openWithProgIdsKey == null)
                    openWithProgIdsKey = defaultFileKey.CreateSubKey("OpenWithProgids");

                // The value name is the prog id and its data is an empty binary value. The
                // presence of the name is what adds the prog id to the Open With choices.
                openWithProgIdsKey.SetValue(InstallPackageKey, new byte[] { }, RegistryValueKind.Binary);
            }
            catch { }
            finally
            {
                if (defaultFileKey != null)
                    defaultFileKey.Close();
            }
        }

        /// <summary>
        /// Steps run in dependency order: protocol, class GUID, prog id keys that embed the GUID,
        /// extension key that points at the prog id, refresh, then shell notification. The first
        /// result other than Successful is returned and the remaining steps are skipped.
        /// </summary>
        public static FileAssociationResult RecreateRegistryKeys()
        {
            FileAssociationResult result = FileAssociationResult.Successful;

            result = RecreateProtocolRegistryKeys();
            if (result != FileAssociationResult.Successful)
                return result;

            result = ValidateFileClassKey();
            if (result != FileAssociationResult.Successful)
                return result;

            result = RecreateInstallPackageRegistryKeys();
            if (result != FileAssociationResult.Successful)
                return result;

            result = RecreateFileExtensionRegistryKeys();
            if (result != FileAssociationResult.Successful)
                return result;

            result = UpdateRegistryKeys();
            if (result != FileAssociationResult.Successful)
                return result;

            result = NotifyShell();
            if (result != FileAssociationResult.Successful)
                return result;

            return result;
        }

        /// <summary>
        /// The extension's default value names the prog id key, which is what links files with this
        /// extension to its open command and icon handler.
        /// </summary>
        public static FileAssociationResult RecreateFileExtensionRegistryKeys()
        {
            if (DeploymentGuid == null)
                return FileAssociationResult.CorruptGuid;

            RegistryKey classKey = null;
            try
            {
                classKey = GetClassesRegistryKey(true);

                // Asks for create-subkey rights as well as set-value rights. If the key is absent,
                // it is created instead.
                RegistryKey fileExtensionKey = classKey.OpenSubKey(PrimaryFileExtensionKey, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.SetValue | RegistryRights.CreateSubKey);
                if (fileExtensionKey == null)
                    fileExtensionKey = classKey.CreateSubKey(PrimaryFileExtensionKey, RegistryKeyPermissionCheck.ReadWriteSubTree);

                fileExtensionKey.SetValue("", InstallPackageKey);
                fileExtensionKey.SetValue("AppId", CDeploymentUtility.AppID);
                fileExtensionKey.SetValue("DeploymentProviderUrl", CDeploymentUtility.DeploymentUrl);
                fileExtensionKey.SetValue("Guid", DeploymentGuid);
            }
			catch (UnauthorizedAccessException ex)
			{
				Logger.Log("CFileRegistrationUtility - RecreateFileExtensionRegistryKeys - UnauthorizedAccessException! Details: {0}", ELogLevel.Error, ex.CompleteDetails());
                return FileAssociationResult.UnauthorizedAccess;
            }
			catch (Exception ex)
			{
				Logger.Log("CFileRegistrationUtility - RecreateFileExtensionRegistryKeys - AccessException! Details: {0}", ELogLevel.Error, ex.CompleteDetails());
                return FileAssociationResult.UnhandledException;
			}
			finally
			{
				if (classKey != null)
					classKey.Close();
			}

            return FileAssociationResult.Successful;
        }

        /// <summary>
        /// Writes the prog id key's description and its identifying values, then its open command
        /// and icon handler subkeys.
        /// </summary>
        public static FileAssociationResult RecreateInstallPackageRegistryKeys()
        {
            if (DeploymentGuid == null)
                return FileAssociationResult.CorruptGuid;

            RegistryKey classKey = null;
            try
            {
                classKey = GetClassesRegistryKey(true);

                RegistryKey installPackageKey = classKey.OpenSubKey(InstallPackageKey, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.SetValue | RegistryRights.CreateSubKey);
                if (installPackageKey == null)
                    installPackageKey = classKey.CreateSubKey(InstallPackageKey, RegistryKeyPermissionCheck.ReadWriteSubTree);

                installPackageKey.SetValue("", InstallPackageDescription);
                installPackageKey.SetValue("AppId", CDeploymentUtility.AppID);
                installPackageKey.SetValue("DeploymentProviderUrl", CDeploymentUtility.DeploymentUrl);
                installPackageKey.SetValue("Guid", DeploymentGuid);
				

                // If this open returns null, CreateSubKey on the classes root opens or creates the
                // key by its full path. Either way, the value lands where HasValidFileAssociations
                // reads it.
                RegistryKey commandKey = installPackageKey.OpenSubKey(InstallPackageCommandKey);
                if (commandKey == null)
                    commandKey = classKey.CreateSubKey(InstallPackageCommandKey);

                commandKey.SetValue("", InstallPackageCommand);


                RegistryKey iconKey = installPackageKey.OpenSubKey(InstallPackageIconKey);
                if (iconKey == null)
                    iconKey = classKey.CreateSubKey(InstallPackageIconKey);

                // Points the icon handler at the class entry that CreateRegistryGuid registered
                // with dfshim.dll.
                iconKey.SetValue("", DeploymentGuid);
            }
			catch (UnauthorizedAccessException ex)
			{
				Logger.Log("CFileRegistrationUtility - RecreateInstallPackageRegistryKeys - UnauthorizedAccessException! Details: {0}", ELogLevel.Error, ex.CompleteDetails());
                return FileAssociationResult.UnauthorizedAccess;
            }
			catch (Exception ex)
			{
				Logger.Log("CFileRegistrationUtility - RecreateInstallPackageRegistryKeys - Exception! Details: {0}", ELogLevel.Error, ex.CompleteDetails());
				return FileAssociationResult.UnhandledException;
			}
			finally
			{
				if (classKey != null)
					classKey.Close();
			}

            return FileAssociationResult.Successful;
        }

		/// <summary>
		/// Holds the lock for the whole write so readers of DeploymentGuid never see a half-made
		/// entry. A fresh GUID is made on every call. Exceptions from the writes propagate, and
		/// ValidateFileClassKey turns them into results.
		/// </summary>
		public static void CreateRegistryGuid()
		{
			lock (_registryGuidLock)
			{
				RegistryKey rootKey = GetClassesRegistryKey(false);

				// An existing CLSID key is opened writable directly. Only when it is missing is
				// the root reopened writable so the key can be created.
				RegistryKey classTypeBaseKey = rootKey.OpenSubKey("CLSID", true);
				if (classTypeBaseKey == null)
				{
					Logger.Log("Creating CLSID key...");

					rootKey = GetClassesRegistryKey(true);
					try
					{
						classTypeBaseKey = rootKey.CreateSubKey("CLSID", RegistryKeyPermissionCheck.ReadWriteSubTree);
					}
					catch (Exception ex)
					{
						Logger.Log("CFileRegistrationUtility - Creating CLSID key failed! Details: {0}", ELogLevel.Error, ex.CompleteDetails());
						// Returns with the cached GUID unchanged, which is null on the
						// ValidateFileClassKey path.
						return;
					}
				}

				string classKeyName = GetClassGuid();

				RegistryKey localKey = classTypeBaseKey.CreateSubKey(classKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree);
				localKey.SetValue("", FileClassDescription);
				localKey.SetValue("AppId", CDeploymentUtility.AppID);
				localKey.SetValue("DeploymentProviderUrl", CDeploymentUtility.DeploymentUrl);
				localKey.SetValue("IconFile", IconPath);

				// Registers dfshim.dll as the in-process server for the class, using the apartment
				// threading model.
				RegistryKey inProcServer32Key = localKey.CreateSubKey("InProcServer32", RegistryKeyPermissionCheck.ReadWriteSubTree);
				inProcServer32Key.SetValue("", "dfshim.dll");
				inProcServer32Key.SetValue("ThreadingModel", "Apartment");

				// This may be the writable root reopened above, not the read-only one opened
				// first.
				rootKey.Close();

				// Assigned only after every write has succeeded, so a failure part-way leaves the
				// previous value cached.
				_registryGuid = classKeyName;
			}
		}

        /// <summary>
        /// Returns the first CLSID subkey, in GetSubKeyNames order, whose AppId begins with the
        /// client's application prefix and whose DeploymentProviderUrl equals the current URL
        /// exactly. A subkey that cannot be read is skipped. Any other error is logged and gives
        /// null.
        /// </summary>
        private static string FindRegistryGuid()
        {
            try
            {
                RegistryKey rootKey = GetClassesRegistryKey(false);

                RegistryKey classTypeBaseKey = rootKey.OpenSubKey("CLSID");
                if (classTypeBaseKey == null)
                    return null;

                string[] classKeyNames = classTypeBaseKey.GetSubKeyNames();
                foreach (string classKeyName in classKeyNames)
                {
                    try
                    {
                        RegistryKey classKey = classTypeBaseKey.OpenSubKey(classKeyName);
                        if (classKey == null)
                            continue;

                        string appId = classKey.GetValue("AppId") as string;
                        string deploymentProviderUrl = classKey.GetValue("DeploymentProviderUrl") as string;
                        // StartsWith accepts any text after the prefix in AppId, while the
                        // provider URL must match in full.
                        if (appId != null &&
                            appId.StartsWith("FenlaLia.application") &&
                            deploymentProviderUrl != null &&
                            deploymentProviderUrl == CDeploymentUtility.DeploymentUrl)
                        {
                            return classKeyName;
                        }
                    }
                    catch { }
                }

                return null;
            }
			catch (Exception ex)
			{
				Logger.Log("CFileRegistrationUtility - FindRegistryGuid Exception! Details: {0}", ELogLevel.Error, ex.CompleteDetails());
				return null;
			}
        }
    }
}
