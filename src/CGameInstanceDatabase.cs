/*
 * Keeps the list of game instances, stored as GameInstanceDatabase.dat under CUtility.DataPath,
 * and re-raises each instance's events as database-level events. Initialize removes phantom
 * instances, runs game detection, then creates missing add-on folders and repairs their
 * permissions. InitializeInstances, called when the service connects, attaches the per-instance
 * handlers. Update checks use a queue: CheckForUpdates fills it, ProcessQueue starts one instance
 * that is not scanning, and each ScanComplete removes that instance and continues. When nothing is
 * left, UpdateCheckCompleted is raised.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Dratavo;
using Dratavo.AddOns;
using Dratavo.FenlaLia.Common.ClientBackupService;
using Dratavo.FenlaLia.Enumerations;
using System;
using Dratavo.FenlaLia.Localization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;

namespace Dratavo.FenlaLia.Common
{
    public class CGameInstanceDatabase : BaseLocalDatabase<CGameInstanceDatabase, CObservableGameInstanceList>, INotifyPropertyChanged
    {
        public CGameInstanceDatabase()
        {
            _databaseFilename = CUtility.DataPath + "\\" + "GameInstanceDatabase.dat";
        }

        /// <summary>
        /// Holds the instances still waiting for an update scan; CheckForUpdates adds to it and
        /// Instance_ScanComplete removes from it.
        /// </summary>
        private List<CGameInstance> _updateCheckQueue = new List<CGameInstance>();

        #region Events

        public event EventHandler PackageInstalling;
        public event EventHandler UpdateCheckCompleted;
        public event EventHandler<CEventArgs<CInstalledAddOn>> AddonInstalled;
        public event EventHandler ScanStarted;
        public event EventHandler<ProgressChangedEventArgs> ScanProgress;
        public event EventHandler ScanCompleted;
        public event PropertyChangedEventHandler GameInstancePropertyChanged;

        #endregion

        #region Overrides

        /// <summary>
        /// Phantom instances are removed before DetectGames runs. A file system failure is only
        /// logged, so this always returns true.
        /// </summary>
        public override bool Initialize()
        {
            base.Initialize();

            cleanupInstances();
            CGameManager.Instance.DetectGames(false);
            try
            {
                CheckFileSystem();
            }
            catch (Exception ex)
            {
                Logger.Log("CGameInstanceDatabase - Unable to check file system. Exception: {0}", ELogLevel.ERROR, ex.CompleteDetails());
            }
            return true;
        }

        #endregion

        #region Callbacks

        /// <summary>
        /// PropertyChanged is forwarded for every instance. Scan and add-on events are attached
        /// only when instance.Initialize() returns true, so an instance that fails to initialize
        /// never reaches Instance_ScanComplete or the queue logic.
        /// </summary>
        public void InitializeInstances()
        {
            foreach (CGameInstance instance in GamesInstances)
            {
                instance.PropertyChanged += Instance_PropertyChanged;
                if (instance.Initialize())
                {
                    instance.AddonInstalled += Instance_AddonInstalled;
                    instance.ScanComplete += Instance_ScanComplete;
                    instance.ScanProgress += Instance_ScanProgress;
                    instance.ScanStarted += Instance_ScanStarted;
                }
            }
        }

        /// <summary>
        /// These forwarders pass the instance through as sender, so subscribers can tell which
        /// instance raised the event.
        /// </summary>
        private void Instance_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (GameInstancePropertyChanged != null)
                GameInstancePropertyChanged(sender, e);
        }
        private void Instance_ScanStarted(object sender, EventArgs e)
        {
            if (ScanStarted != null)
                ScanStarted(sender, e);
        }
        private void Instance_ScanProgress(object sender, ProgressChangedEventArgs e)
        {
            if (ScanProgress != null)
                ScanProgress(sender, e);
        }
        private void Instance_AddonInstalled(object sender, CEventArgs<CInstalledAddOn> e)
        {
            if (AddonInstalled != null)
                AddonInstalled(sender, e);
        }

        private void RefreshAddonUpdatesAvailable()
        {
            List<CInstalledAddOn> availableUpdates = new List<CInstalledAddOn>();
            foreach (CGameInstance instance in GamesInstances)
            {
                availableUpdates.AddRange(instance.InstalledAddOns.Where(p => p.HasUpdate));
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// If the add-on is not cached, the cache is refreshed once and the lookup is retried; if
        /// it is still missing, the method logs and installs nothing. PackageInstalling is raised
        /// with null sender and arguments, and only for an add-on that was found.
        /// </summary>
        public void InstallPackageFromCommand(int addOnId, int? fileId)
        {
            CAddOn addon = CAddOnDatabase.Instance.GetAddOnById(addOnId);

            if (addon == null)
                CAddOnDatabase.Instance.UpdateCache(addOnId, false);

            addon = CAddOnDatabase.Instance.GetAddOnById(addOnId);
            if (addon == null)
            {
                Logger.Log("CGameInstanceDatabase - InstallPackage - Failed to get addon!", ELogLevel.ERROR);
                return;
            }

            int gameID = addon.GameId;

            if (PackageInstalling != null)
                PackageInstalling(null, null);

            //Get all instances that match supported game flavors
            List<CGameInstance> instances = CGameInstanceDatabase.Instance.EnabledGamesInstances.Where(p => p != null && p.GameTypeId == gameID && p.PreferenceProcessFileCommands).ToList();
            foreach (CGameInstance instance in instances)
            {
                CAddOnFile file = null;
                // A positive fileId makes every matching instance get that exact file. A null or
                // zero fileId lets each instance pick the latest file for its own release type and
                // alternate-file preference, so two instances can receive different files.
                if (fileId.HasValue && fileId > 0)
                    file = CAddOnDatabase.Instance.GetAddOnFileById(addOnId, fileId.Value);
                else
                    file = addon.GetLatestFile(instance.PreferenceReleaseType, instance.PreferenceAlternateFile, true);

                // A missing file skips only this instance; the loop goes on with the rest.
                if (file == null)
                {
                    Logger.Log("CGameInstanceDtabase - InstallPackage - Failed to get file!", ELogLevel.ERROR);
                    continue;
                }

                // An add-on already present on the instance is updated in place; otherwise it is
                // installed fresh.
                if (instance.AddOnIsInstalled(addon.Id))
                    instance.UpdateAddOn(addon.Id, file, true, false);
                else
                    instance.InstallAddOn(addon.Id, file, true, false);
            }
        }

        #endregion

        #region Game Instance Accessors

        /// <summary>
        /// This is the live collection from the base class; changes to it are changes to the stored
        /// data.
        /// </summary>
        public CObservableGameInstanceList GamesInstances
        {
            get { return _collection.Data; }
        }
        /// <summary>
        /// Each call filters again and returns a new list, so callers get a snapshot taken at the
        /// time of the call.
        /// </summary>
        public List<CGameInstance> EnabledGamesInstances
        {
            get { return GamesInstances.Where(p => p.IsValid && p.IsEnabled).ToList(); }
        }
        public IEnumerable<CGameInstance> GameInstancesWithPermissionIssues
        {
            get { return GamesInstances.Where(p => p.IsValid && !p.HasSufficientPermissions).ToList(); }
        }
        public List<CGameInstance> ValidGamesInstances
        {
            get { return GamesInstances.Where(p => p.IsValid).ToList(); }
        }

        public void RaisePropertyNotification(string name)
        {
            OnPropertyChanged(name);
        }

        public CGameInstance GetGameInstance(int pId)
        {
            return GamesInstances.FirstOrDefault(p => p.Id == pId);
        }
        /// <summary>
        /// Returns false when no instance has the id. Otherwise it removes the first instance with
        /// that id and returns the result of Remove.
        /// </summary>
        public bool RemoveGameInstance(int pId)
        {
            CGameInstance instance = GamesInstances.FirstOrDefault(p => p.Id == pId);
            if (instance == null)
                return false;

            return GamesInstances.Remove(instance);
        }

        #endregion

        /// <summary>
        /// An instance counts as a phantom when its Id is 0 or when CGameDatabase has no game for
        /// its GameTypeId. Phantoms are collected first and removed in a second loop, so the
        /// collection is not changed while it is being enumerated. Cleanup then runs on the
        /// instances that remain.
        /// </summary>
        private void cleanupInstances()
        {
            //Find phantom instances.
            List<CGameInstance> bad_instances = new List<CGameInstance>();

            foreach (CGameInstance instance in GamesInstances)
            {
                if (instance.Id == 0 || CGameDatabase.Instance.GetById(instance.GameTypeId) == null)
                    bad_instances.Add(instance);
            }

            foreach (CGameInstance instance in bad_instances)
                GamesInstances.RemoveSafely(instance);

            foreach (CGameInstance instance in GamesInstances)
                instance.Cleanup();
        }

        /// <summary>
        /// Only enabled instances whose install directory exists are checked. If the add-on folder
        /// cannot be created, the instance is marked invalid and skipped. Folders without
        /// FullControl for the user get a reset; the reset's result is not checked.
        /// </summary>
        private void CheckFileSystem()
        {
            List<CGameInstance> incorrectInstances = new List<CGameInstance>();

            foreach (CGameInstance instance in EnabledGamesInstances)
            {
                if (!Directory.Exists(instance.InstallPath)) continue;

                if (!instance.AddOnPath.Exists)
                {
                    try { instance.AddOnPath.Create(); }
                    catch { instance.IsValid = false; continue; }
                }

                if (!HasSufficientAccess(instance.AddOnPath))
                    incorrectInstances.Add(instance);
            }

            if (incorrectInstances.Count == 0)
                return;

            foreach (CGameInstance instance in incorrectInstances)
                ResetAccessLevel(instance.AddOnPath); 
        }

        #region Access Checking

        /// <summary>
        /// SetAccessRule replaces the existing Allow rules for the same identity. ContainerInherit
        /// and ObjectInherit carry FullControl down to all subfolders and files.
        /// </summary>
        private void SetAccessLevel(DirectoryInfo directoryInfo, string identity)
        {
            DirectorySecurity security = directoryInfo.GetAccessControl();
            FileSystemAccessRule fsa = new FileSystemAccessRule(identity,  FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit , PropagationFlags.None, AccessControlType.Allow);
            security.SetAccessRule(fsa);
            directoryInfo.SetAccessControl(security);
        }
        /// <summary>
        /// This first grants FullControl to the "Users" group. If that name does not map to an
        /// account, it grants FullControl to the current Windows user instead. It returns false if
        /// the second attempt or any other step fails.
        /// </summary>
        private bool ResetAccessLevel(DirectoryInfo directoryInfo)
        {
            try
            {
                SetAccessLevel(directoryInfo, "Users");
                return true;
            }
            catch (IdentityNotMappedException)
            {
                try
                {
                    SetAccessLevel(directoryInfo, WindowsIdentity.GetCurrent().Name);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Each group in the current token is translated to an account name and upper-cased for
        /// comparison. An exception ends the loop, and the names collected so far are returned.
        /// </summary>
        private List<string> GetUserGroupMembership()
        {
            List<string> myTokenGroups = new List<string>();

            try
            {
                IdentityReferenceCollection myGroups = WindowsIdentity.GetCurrent().Groups;
                string name;
                foreach (IdentityReference i in myGroups)
                {
                    name = i.Translate(typeof(NTAccount)).ToString();
                    myTokenGroups.Add(name.ToUpper());
                }
            }
            catch { }
            return myTokenGroups;
        }
        private bool HasSufficientAccess(DirectoryInfo directoryInfo)
        {
            try
            {
                DirectorySecurity security = directoryInfo.GetAccessControl();
                AuthorizationRuleCollection rules = security.GetAccessRules(true, true, typeof(NTAccount));
                List<string> account_Groups = GetUserGroupMembership();

                foreach (AuthorizationRule rule in rules)
                {
                    IdentityReference ace = rule.IdentityReference;
                    string lowerValue = ace.Value.ToLowerInvariant();

                    //Checking to see if one of account groups (User or Username itself) matches the Idenity Reference in the rule.
                    if (account_Groups.Contains(rule.IdentityReference.Value.ToUpper()) || lowerValue.StartsWith("users") || lowerValue.EndsWith("\\users"))
                    {
                        var ruleRights = rule as FileSystemAccessRule;
                        if ((ruleRights.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl)
                            return true;
                    }
                }
            }
            catch { }

            return false;
        }

        #endregion

        /// <summary>
        /// Only enabled instances are shut down; disabled or invalid ones are left untouched.
        /// </summary>
        public void Shutdown()
        {
            foreach (CGameInstance gameInstance in EnabledGamesInstances)
            {
                gameInstance.Shutdown();
            }
        }

        /// <summary>
        /// Set while an update pass is running. ProcessQueue clears it when nothing runnable
        /// remains, and the exception handlers clear it when a step fails.
        /// </summary>
        private bool _isChecking = false;

        public void CheckForUpdates()
        {
            // The check is skipped while a pass is already running, while the client is LOCAL, or
            // while the proxy is not connected.
            if (_isChecking || CCoreManager.State == EClientState.LOCAL || !CServiceProxy.Instance.IsConnected) return;

            _isChecking = true;
            foreach (CGameInstance gameInstance in EnabledGamesInstances)
                _updateCheckQueue.Add(gameInstance);

            try
            {
                ProcessQueue();
            }
            catch (Exception e)
            {
                Logger.Log("CGameInstanceDatabase - ProcessQueue Failed! Details: {0}", ELogLevel.ERROR, e.CompleteDetails());
                _isChecking = false;
            }
        }

        public void SaveSyncTransactions()
        {
            foreach (CGameInstance gameInstance in EnabledGamesInstances)
                gameInstance.SyncProfile.SaveTransactions();
        }

        /// <summary>
        /// Starts one scan at a time. If the queue is empty, or every queued instance is already
        /// scanning, the pass is treated as finished and UpdateCheckCompleted is raised with null
        /// sender and arguments.
        /// </summary>
        private void ProcessQueue()
        {
            CGameInstance instance = _updateCheckQueue.FirstOrDefault(p => !p.IsScanning);
            if (instance == null)
            {
                _isChecking = false;
                if (UpdateCheckCompleted != null)
                    UpdateCheckCompleted(null, null);
                return;
            }

            instance.CheckForUpdates();
        }

        /// <summary>
        /// Returns false before the database is initialized, even if instances are loaded.
        /// </summary>
        public bool AddOnIsInstalled(int addonID)
        {
            if (!IsInitialized) return false;
            foreach (CGameInstance instance in EnabledGamesInstances)
            {
                if (instance.AddOnIsInstalled(addonID))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Runs after every instance scan, including scans outside an update pass. ScanCompleted is
        /// always forwarded.
        /// </summary>
        private void Instance_ScanComplete(object sender, CEventArgs<int> e)
        {
            CGameInstance completedInstance = sender as CGameInstance;
            if (ScanCompleted != null)
                ScanCompleted(sender, e);

            RefreshAddonUpdatesAvailable();

            try
            {
                // An empty queue means no update pass is running, so the method returns without
                // calling ProcessQueue.
                if (_updateCheckQueue.Count == 0)
                    return;

                // All entries with the finished instance's Id are removed. If the sender is not a
                // CGameInstance, this throws; the handler below then clears the queue, and the
                // next ProcessQueue call ends the pass.
                _updateCheckQueue.RemoveAll(p => p.Id == completedInstance.Id);
            }
            catch (Exception ex)
            {
                Logger.Log("CGameInstanceDatabase - RemoveAll Failed! Details: {0}", ELogLevel.ERROR, ex.CompleteDetails());
                try
                {
                    _updateCheckQueue.Clear();
                }
                catch { }
            }

            try
            {
                ProcessQueue();
            }
            catch (Exception e2)
            {
                Logger.Log("CGameInstanceDatabase - ProcessQueue Failed! Details: {0}", ELogLevel.ERROR, e2.CompleteDetails());
                _isChecking = false;
            }
        }
    }
}
