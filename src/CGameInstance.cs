using Dratavo.AddOns;
using Dratavo.ClientService.Models;
using Dratavo.FenlaLia.Common.ClientService;
using Dratavo.FenlaLia.Enumerations;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Threading;

namespace Dratavo.FenlaLia.Common {
    /// <summary>
    /// A single instance of an installed game
    /// </summary>
    [Serializable]
    public class CGameInstance : INotifyPropertyChanged {

        private int mId;
        private int mGameTypeId;
        private string mInstallPath;
        private string mName;
        private CObservableAddOnList mInstalledAddOns;
        private List<CScanResult> mCachedScans;
        private bool mIsValid;
        private string mDataGridSettings;
        private bool mIsEnabled;
        private bool mPreferenceAlternateFile;
        private bool mPreferenceUploadProfile;
        private bool mPreferenceAutoInstallUpdates;

        [NonSerialized]
        private bool _isInitialized;
        [NonSerialized]
        private bool _hasSufficientPermissions;
        private string mGuid = CUtility.NextGuid;
        private DateTime mLastPreviousMatchUpdate = DateTime.MinValue;
        private bool? mPreferenceQuickDeleteLibraries = true;
        private bool? mPreferenceDeleteSavedVariables = true;
        private bool? mPreferenceProcessFileCommands = true;
        private EFileType mPreferenceReleaseType = EFileType.Release;
        private CSyncProfile mAddonSyncProfile = new CSyncProfile();
        private bool mPreferenceShowAddOnInfo = true;

        /// <summary>
        /// Creates a new game instance.
        /// </summary>
        /// <param name="id">The local ID.</param>
        /// <param name="gameTypeID">The game type ID.</param>
        /// <param name="name">The instance name.</param>
        /// <param name="installPath">The install path.</param>
        /// <param name="guid">The existing GUID, if any.</param>
        public CGameInstance(int id, int gameTypeID, string name, string installPath, string guid) {

            mId = id;
            mGameTypeId = gameTypeID;
            mInstallPath = installPath;
            mName = name;
            mInstalledAddOns = new CObservableAddOnList();
            mPreferenceReleaseType = EFileType.Release;
            mPreferenceAlternateFile = false;
            mIsValid = true;
            mIsEnabled = true;

            // An empty or null GUID gets a fresh one, and the GUID file is written at once under
            // the install path.
            if (!string.IsNullOrEmpty(guid))
                mGuid = guid;
            else
                mGuid = CUtility.NextGuid;

            WriteGuidToDisk();

            // The field initializer already creates a profile, so this branch only matters if that
            // initializer is removed. Initialize later sets the profile's instance ID.
            if (mAddonSyncProfile == null)
                mAddonSyncProfile = new CSyncProfile(Id);

        }

        /// <summary>
        /// Gets or sets the addon sync profile that is associated with this game instance.
        /// </summary>
        /// <value>
        /// The addon sync profile.
        /// </value>
        public CSyncProfile SyncProfile {

            get { return mAddonSyncProfile; }
            set { mAddonSyncProfile = value; }
        }

        /// <summary>
        /// Gets the cached scans. Cached scans should be examined before initiating more scans since
        /// scanning can be resource intensive for slower machines. Do not use this if you need to be
        /// accurate for every second of every day.
        /// </summary>
        /// <value>
        /// The cached scans.
        /// </value>
        public List<CScanResult> CachedScans {

            get {

                // The list is created lazily, so instances deserialized without scans never return
                // null.
                if (mCachedScans == null)
                    mCachedScans = new List<CScanResult>();

                return mCachedScans;

            }

        }

        /// <summary>
        /// Gets or sets a value indicating whether [preference show add on info].
        /// </summary>
        /// <value>
        /// <c>true</c> if [preference show add on info]; otherwise, <c>false</c>.
        /// </value>
        public bool PreferenceShowAddOnInfo {

            get { return mPreferenceShowAddOnInfo; }
            set {

                if (mPreferenceShowAddOnInfo != value) {
                    mPreferenceShowAddOnInfo = value;
                }
            }
        }


        /// <summary>
        /// Gets or sets a value indicating whether [preference alternate file].
        /// </summary>
        /// <value>
        /// <c>true</c> if [preference alternate file]; otherwise, <c>false</c>.
        /// </value>
        public bool PreferenceAlternateFile {

            get { return mPreferenceAlternateFile; }
            set {

                if (mPreferenceAlternateFile != value) {
                    mPreferenceAlternateFile = value;

                    // Changing the alternate-file preference re-picks each add-on's latest file
                    // and refreshes its status.
                    foreach (CInstalledAddOn addon in InstalledAddOns) {

                        addon.RefreshLatestFile();
                        addon.RefreshStatus();

                    }

                }

            }

        }


        /// <summary>
        /// Gets or sets the type of the preference release.
        /// </summary>
        /// <value>
        /// The type of the preference release.
        /// </value>
        public EFileType PreferenceReleaseType {

            get { return mPreferenceReleaseType; }
            set {
                //This is used as a default value that occurs at install time.
                mPreferenceReleaseType = value;
            }

        }


        /// <summary>
        /// Gets a value indicating whether [preference quick delete libraries].
        /// </summary>
        /// <value>
        /// <c>true</c> if [preference quick delete libraries]; otherwise, <c>false</c>.
        /// </value>
        public bool PreferenceQuickDeleteLibraries {

            get {

                // Nullable backing fields let older serialized data without these values default
                // to true.
                if (mPreferenceQuickDeleteLibraries == null)
                    mPreferenceQuickDeleteLibraries = true;

                return (bool)mPreferenceQuickDeleteLibraries;

            }
            set {

                if (mPreferenceQuickDeleteLibraries != value) {

                    mPreferenceQuickDeleteLibraries = value;
                    OnPropertyChanged("PreferenceQuickDeleteLibraries");

                }

            }

        }


        /// <summary>
        /// Gets a value indicating whether [preference process file commands].
        /// </summary>
        /// <value>
        /// <c>true</c> if [preference process file commands]; otherwise, <c>false</c>.
        /// </value>
        public bool PreferenceProcessFileCommands {

            get {

                if (mPreferenceProcessFileCommands == null)
                    mPreferenceProcessFileCommands = true;

                return (bool)mPreferenceProcessFileCommands;

            }
            set {

                if (mPreferenceProcessFileCommands != value) {
                    mPreferenceProcessFileCommands = value;
                    OnPropertyChanged("PreferenceProcessFileCommands");
                }

            }

        }

        /// <summary>
        /// Gets a value indicating whether [preference delete saved variables].
        /// </summary>
        /// <value>
        /// <c>true</c> if [preference delete saved variables]; otherwise, <c>false</c>.
        /// </value>
        public bool PreferenceDeleteSavedVariables {

            get {

                if (mPreferenceDeleteSavedVariables == null)
                    mPreferenceDeleteSavedVariables = true;

                return (bool)mPreferenceDeleteSavedVariables;

            }
            set {

                if (mPreferenceDeleteSavedVariables != value) {
                    mPreferenceDeleteSavedVariables = value;
                    OnPropertyChanged("PreferenceDeleteSavedVariables");
                }

            }

        }


        /// <summary>
        /// Gets or sets a value indicating whether [preference upload profile].
        /// </summary>
        /// <value>
        /// <c>true</c> if [preference upload profile]; otherwise, <c>false</c>.
        /// </value>
        public bool PreferenceUploadProfile {

            get { return mPreferenceUploadProfile; }
            set {

                if (mPreferenceUploadProfile != value) {
                    mPreferenceUploadProfile = value;

                    // Turning the preference on installs the profiler immediately. Turning it off
                    // leaves it installed.
                    if (mPreferenceUploadProfile) { //if we are installing the profiler, we want to execute this last so its applied when the durr starts

                        IEnumerable<int> detectedAddonIds = InstalledAddOns.Select(addon => addon.Id);
                        InstallProfilerAddon(detectedAddonIds.ToList());

                    }

                }

            }

        }

        /// <summary>
        /// Allow the user to change their preference on auto installing updates
        /// </summary>
        public bool AutoInstallUpdatesEnabled
        {
            get
            {
                return CServiceProxy.Instance.IsPremium;
            }
        }


        /// <summary>
        /// Gets or sets a value indicating whether [preference auto install updates].
        /// </summary>
        /// <value>
        /// <c>true</c> if [preference auto install updates]; otherwise, <c>false</c>.
        /// </value>
        public bool PreferenceAutoInstallUpdates {

            get { return mPreferenceAutoInstallUpdates; }
            set {

                if (mPreferenceAutoInstallUpdates != value) {
                    mPreferenceAutoInstallUpdates = value;

                    OnPropertyChanged("PreferenceAutoInstallUpdates");
                }

            }

        }

        /// <summary>
        /// Returns the backgroundworker used for scanning.
        /// </summary>
        private BackgroundWorker ScanWorker {

            get {

                if (_scanWorker == null) {

                    _scanWorker = new BackgroundWorker();
                    _scanWorker.WorkerSupportsCancellation = true;
                    _scanWorker.WorkerReportsProgress = true;
                    _scanWorker.DoWork += new DoWorkEventHandler(ScanWorker_DoWork);
                    _scanWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ScanWorker_Completed);
                    _scanWorker.ProgressChanged += new ProgressChangedEventHandler(ScanWorker_ProgressChanged);

                }

                return _scanWorker;

            }

        }

        /// <summary>
        /// Returns the fingerprint manager
        /// </summary>
        private CFingerprintManager Scanner {

            get {

                if (_fingerprintManager == null)
                    _fingerprintManager = new CFingerprintManager(this);

                return _fingerprintManager;

            }

        }


        /// <summary>
        /// Returns the path to the current icon.
        /// </summary>
        public string IconPath {

            get { return "/GameIcons/" + GameTypeId + ".png"; }

        }


        /// <summary>
        /// Returns whether this game is still valid or not.
        /// </summary>
        public bool IsValid {

            get { return mIsValid; }
            set {

                if (mIsValid != value) {
                    mIsValid = value;
                    CGameInstanceDatabase.Instance.RaisePropertyNotification("EnabledGamesInstances");
                    OnPropertyChanged("IsValid");
                    OnPropertyChanged("InvalidStatusText");
                }

            }

        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsEnabled {


            get { return mIsEnabled; }
            set {

                if (mIsEnabled != value) {
                    mIsEnabled = value;
                    CGameInstanceDatabase.Instance.RaisePropertyNotification("EnabledGamesInstances");
                    OnPropertyChanged("IsEnabled");
                    OnPropertyChanged("InvalidStatusText");
                }

            }

        }

        /// <summary>
        /// Returns Invalid Game Instance if the instance is not valid.
        /// </summary>
        public string InvalidStatusText {

            get {

                if (!IsValid)
                    return "The installation path specified could not be found.";

                return null;

            }

        }


        /// <summary>
        /// Returns this instance's local ID.
        /// </summary>
        public int Id {

            get { return mId; }

        }

        [NonSerialized]
        private string _statusText;
        [NonSerialized]
        private int _statusProgress;

        /// <summary>
        /// Returns the number of out of date addons in this instance.
        /// </summary>
        public int OutOfDateCount {

            get { return _outOfDateCount; }
            set {

                if (_outOfDateCount != value) {
                    _outOfDateCount = value;
                    OnPropertyChanged("OutOfDateCount");
                    OnPropertyChanged("StatusText");
                }

            }

        }

        /// <summary>
        /// Returns whether this addon is installing addons or not.
        /// </summary>
        public bool IsInstalling {

            get { return _isInstalling; }
            set {

                if (_isInstalling != value) {
                    _isInstalling = value;
                    OnPropertyChanged("IsInstalling");
                }

            }

        }

        #region Preferences

        /// <summary>
        /// Resets the current instance's preference properties
        /// </summary>
        public void ResetReleasePreference() {

            foreach (CInstalledAddOn pInstalledAddon in InstalledAddOns)
                pInstalledAddon.PreferenceReleaseType = PreferenceReleaseType;

        }

        /// <summary>
        /// Resets the current instance's preference properties
        /// </summary>
        public void ResetPreferenceAlternateFile() {

            foreach (CInstalledAddOn pInstalledAddon in InstalledAddOns)
                pInstalledAddon.PreferenceAlternateFile = PreferenceAlternateFile;

        }


        /// <summary>
        /// Resets the installed addons auto install preference
        /// </summary>
        public void ResetAutoInstallPreference() {
            foreach (CInstalledAddOn installedAddon in InstalledAddOns) {
                installedAddon.PreferenceAutoInstallUpdates = null;
            }
        }

        #endregion


        #region State Management


        /// <summary>
        /// Updates the addon status on startup or after a scan.
        /// </summary>
        private void UpdateAddonStatus() {

            foreach (CInstalledAddOn installedAddon in InstalledAddOns) {
                //Initial Add-On status.
                installedAddon.RefreshStatus();

            }

        }

        /// <summary>
        /// Queries the out of date addons.
        /// </summary>
        public List<CInstalledAddOn> OutOfDateAddons {

            get { return InstalledAddOns.Where(p => p.HasUpdate && !p.Ignored).ToList(); }

        }


        /// <summary>
        /// Refreshes the out of date count. Call this method anytime you need to update the availability of addons.
        /// </summary>
        public void RefreshOutOfDate() {

            // OutOfDateAddons already filters on the same condition, so the count equals the list
            // length.
            OutOfDateCount = OutOfDateAddons.Count(p => p.HasUpdate && !p.Ignored);

        }


        /// <summary>
        /// Indicates whether [is scanning].
        /// </summary>
        public bool IsScanning {
            get { return _isScanning; }
            set {
                _isScanning = value;
                OnPropertyChanged("IsScanning");
                OnPropertyChanged("StatusText");
            }
        }

        /// <summary>
        /// A DisplayedAddonsCount of -1 means a filter matched nothing, and 0 means no filter. A
        /// value at or above the installed count shows the plain totals, while a smaller positive
        /// value gives "N of M addons shown".
        /// </summary>
        private string GetDefaultStatusText() {

            var statusTextObjects = new List<string>();
            if (DisplayedAddonsCount == -1) {

                statusTextObjects.Add("No addon matches found");



            } else if (DisplayedAddonsCount == 0 || InstalledAddOns.Count <= DisplayedAddonsCount) {

                statusTextObjects.Add(InstalledAddOns.Count.ToSingularOrPlural("{0} addon installed", "{0} addons installed"));

                if (OutOfDateCount > 0) {

                    statusTextObjects.Add(OutOfDateCount.ToSingularOrPlural("{0} update available", "{0} updates available"));

                }

            } else {

                statusTextObjects.Add(DisplayedAddonsCount + " of " +
                    InstalledAddOns.Count.ToSingularOrPlural("{0} addon", "{0} addons") + " shown");

            }

            // The updating count comes from the install manager, so it appears even while a custom
            // status is set to null.
            int updatingCount = CInstallManager.Instance.SafelyGetCountByInstance(Id);
            if (updatingCount > 0)
                statusTextObjects.Add(updatingCount.ToString() + " updating");

            return string.Join(", ", statusTextObjects.ToArray());

        }

        /// <summary>
        /// Gets or sets the displayed count.
        /// </summary>
        /// <value>
        /// The displayed count.
        /// </value>
        public int DisplayedAddonsCount {

            get { return _displayedAddonsCount; }
            set {
                if (_displayedAddonsCount != value) {

                    _displayedAddonsCount = value;
                    OnPropertyChanged("StatusText");

                }

            }

        }

        /// <summary>
        /// UI value for the current status text.
        /// </summary>
        public string StatusText {

            // A null _statusText means the computed default text is shown. Setting null restores
            // it.
            get { return _statusText ?? GetDefaultStatusText(); }
            set { _statusText = value; OnPropertyChanged("StatusText"); }

        }

        /// <summary>
        /// UI value for the current status progress
        /// </summary>
        public int StatusProgress {

            get { return _statusProgress; }
            set { _statusProgress = value; OnPropertyChanged("StatusProgress"); }

        }

        #endregion Status Settings


        /// <summary>
        /// Returns this installed instance's game type id.
        /// </summary>
        public int GameTypeId {

            get { return mGameTypeId; }
            set { mGameTypeId = value; }

        }

        /// <summary>
        /// Returns this installed instance's parent game. 
        /// Triggers a database request if the game is not yet loaded.
        /// </summary>
        public CGame Game {

            get { return CGameDatabase.Instance.GetById(GameTypeId); }

        }


        /// <summary>
        /// Returns this instance's GUID.
        /// </summary>
        public string Guid {

            get { return mGuid; }

        }


        /// <summary>
        /// Returns the full path to this game's launcher
        /// </summary>
        public string LauncherPath {

            get { return Path.Combine(InstallPath, Game.LauncherFilename); }

        }


        /// <summary>
        /// Returns this installed instance's install path. HINT: Use this when you want to change a game's
        /// install path at runtime.
        /// </summary>
        public string InstallPath {

            get { return mInstallPath; }
            set {

                if (mInstallPath != value) {
                    mInstallPath = value;
                    // The cached add-on directory is dropped so it is rebuilt from the new path.
                    _addOnPath = null;

                    //Also update IsValid
                    if (!IsValid)
                        IsValid = Game.IsValidGamePath(value);

                    OnPropertyChanged("InstallPath");

                    //Check for updates if this is an old instance
                    if (IsInitialized)
                        CheckForUpdates();

                }

            }

        }

        [NonSerialized]
        private DirectoryInfo _addOnPath;


        /// <summary>
        /// Returns this installed instance's add-on path. Returns null if no installed instance is selected,
        /// or if the Game Base Path has no valid path or is not found. Also creates the directory if it's
        /// not found along the path.
        /// </summary>
        public DirectoryInfo AddOnPath {

            get {
                if (_addOnPath == null) {
                    _addOnPath = new DirectoryInfo(Path.Combine(InstallPath, Game.AddOnPath));
                }
                return _addOnPath;
            }

        }

        /// <summary>
        /// Returns this installed instance's unique name
        /// </summary>
        public string Name {

            get { return mName; }
            set {

                mName = value; OnPropertyChanged("Name");

            }

        }


        /// <summary>
        /// Gets or sets the data grid settings.
        /// </summary>
        /// <value>
        /// The settings.
        /// </value>
        public string DataGridSettings {

            get { return mDataGridSettings; }
            set {
                mDataGridSettings = value;
            }

        }


        /// <summary>
        /// Returns this installed instance's add-ons.
        /// </summary>
        public CObservableAddOnList InstalledAddOns {

            get { return mInstalledAddOns; }

        }



        /// <summary>
        /// Raised whenever a property is changed.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;


        /// <summary>
        /// Raises the specified event.
        /// </summary>
        /// <param name="name">The name.</param>
        protected void OnPropertyChanged(string name) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }


        /// <summary>
        /// Defines whether this addon has been fully initialized or not. HINT: Set this to true only after you have fully loaded the instance to begin scanning.
        /// </summary>
        public bool IsInitialized {

            get { return _isInitialized; }

        }

        /// <summary>
        /// Fired whenever the scan has complete.
        /// </summary>
        [field: NonSerialized]
        public event EventHandler<CEventArgs<int>> ScanComplete;


        /// <summary>
        /// Always fired whenever a scan has started.
        /// </summary>
        [field: NonSerialized]
        public event EventHandler ScanStarted;


        /// <summary>
        /// Fired whenever the scan has progress.
        /// </summary>
        [field: NonSerialized]
        public event EventHandler<ProgressChangedEventArgs> ScanProgress;


        /// <summary>
        /// Fired whenever an addon has been installed.
        /// </summary>
        [field: NonSerialized]
        public event EventHandler<CEventArgs<CInstalledAddOn>> AddonInstalled;


        /// <summary>
        /// Fired whenever an addon has been uninstalled.
        /// </summary>
        [field: NonSerialized]
        public event EventHandler<CEventArgs<int>> AddonUninstalled;


        /// <summary>
        /// Returns whether we really own this directory. This will return false only if you specify an invalid install path such as your root
        /// drive or a parent game directory.
        /// </summary>
        public bool HasSufficientPermissions {

            get { return _hasSufficientPermissions; }

        }


        /// <summary>
        /// Writes the GUID to the disk (_guid.txt)
        /// </summary>
        private void WriteGuidToDisk() {

            string pPath = CGameManager.GetMetaFilePath(InstallPath);

            try {

                bool pWriteAttempt = false;
                // An existing file is replaced only when its GUID differs from this instance's. A
                // matching file is left untouched.
                if (File.Exists(pPath)) {

                    if (CGameManager.GetExistingGuid(InstallPath) != mGuid) { //mismatch.. need to write.

                        File.Delete(pPath);
                        pWriteAttempt = true;

                    }

                } else pWriteAttempt = true;

                if (pWriteAttempt) {

                    using (StreamWriter pStreamWriter = new StreamWriter(pPath, false)) {

                        pStreamWriter.Write(Guid);

                    }

                }

            } catch (Exception ex) {

                //Log error if we can't write the file
                Logger.Log("Unable to write game instance GUID to disk. Details: {0}", ELogLevel.Error, ex.CompleteDetails());

            }


            // Setting the file hidden is attempted even if writing failed, so a failure there is
            // logged separately.
            try {

                //Make sure the file is hidden
                FileAttributes pAttribs = File.GetAttributes(pPath);
                if ((pAttribs & FileAttributes.Hidden) != FileAttributes.Hidden)
                    File.SetAttributes(pPath, FileAttributes.Hidden);

            } catch (Exception exh) {

                //Log any errors here
                Logger.Log("Unable to reset game instance GUID file attributes. Details: {0}", ELogLevel.Error, exh.CompleteDetails());

            }

        }


        /// <summary>
        /// Initializes the permissions check. Ensures the user has directory read/write access.
        /// </summary>
        public void InitializePermissionsCheck() {

            try {


                // A throwaway folder is created and deleted inside the add-on folder to test write
                // access. Any failure, including a missing path, marks the instance as lacking
                // permissions.
                string pCreatePath = Path.Combine(AddOnPath.FullName, "FenlaLiaPermissionTest");

                Directory.CreateDirectory(pCreatePath);

                if (!Directory.Exists(pCreatePath))
                    throw new SecurityAccessDeniedException();

                Directory.Delete(pCreatePath);

                _hasSufficientPermissions = true;


            } catch {
                _hasSufficientPermissions = false;
            }

        }


        /// <summary>
        /// Called when backgroundpreload is complete and we need to fully initialize this instance
        /// </summary>
        public bool Initialize() {

            // Initialize runs once per load. Later calls return false and do nothing.
            if (_isInitialized)
                return false;

            // The backing field is written directly, so no property notifications are raised
            // during initialization.
            mIsValid = Game.IsValidGamePath(InstallPath);

            InitializePermissionsCheck();

            //GameInstanceProperties being set.
            if (string.IsNullOrEmpty(mGuid))
                mGuid = CUtility.NextGuid;

            WriteGuidToDisk();

            // Initializing addon sync profile
            if (mAddonSyncProfile == null) {
                mAddonSyncProfile = new CSyncProfile(this.Id);
            } else {
                mAddonSyncProfile.GameInstanceId = this.Id;
            }

            // Initializing all other sync profile stuff.
            SyncProfile.Initialize();

            //Start listening to events
            CInstallManager.Instance.PropertyChanged -= Instance_PropertyChanged;
            CInstallManager.Instance.PropertyChanged += Instance_PropertyChanged;

            if (IsValid)
                UpdateAddonStatus();

            _isInitialized = true;

            return true;

        }


        /// <summary>
        /// Called when the game instance object is to be shut down prematurely
        /// </summary>
        public void Shutdown() {

            if (_scanWorker != null && _scanWorker.IsBusy)
                _scanWorker.CancelAsync();

        }

        /// <summary>
        /// Called when the game instance object is to be cleaned up after a successful upgrade from an older client version
        /// </summary>
        public void Cleanup() {
            // Setting this through the property can trigger a rescan if the instance is already
            // initialized.
            InstallPath = CUtility.GetNormalizedPath(InstallPath);
            List<CInstalledAddOn> pList = new List<CInstalledAddOn>();
            // Entries are copied to a separate list first, because removing them modifies the
            // collection being enumerated.
            foreach (CInstalledAddOn pInstalledAddon in InstalledAddOns.Where(p => p == null || p.ParentAddOn == null)) //remove all NULL addons
                pList.Add(pInstalledAddon);

            foreach (CInstalledAddOn pInstalledAddon in pList)
                mInstalledAddOns.RemoveSafely(pInstalledAddon);
            // An entry with an unknown status is assumed up to date after an upgrade.
            foreach (CInstalledAddOn pInstalledAddon in InstalledAddOns.Where(p => p.Status == EAddOnStatus.None)) //update all unknown status addons
                pInstalledAddon.Status = EAddOnStatus.Updated;
        }


        /// <summary>
        /// Gets the add on by id.
        /// </summary>
        /// <param name="addonID">The addon ID.</param>
        /// <returns></returns>
        public CInstalledAddOn GetAddOnById(int addonID) {
            return mInstalledAddOns.FirstOrDefault(p => p.Id == addonID);
        }

        /// <summary>
        /// Starts the scan.
        /// </summary>
        public void CheckForUpdates() {

            // No new scan starts while one is running or installs are pending. The request is
            // dropped, not queued.
            if (ScanWorker.IsBusy || IsInstalling)
                return;

            ScanWorker.RunWorkerAsync();

        }



        public void CheckForPatch() {
            CPatchManager patchManager = new CPatchManager();
            patchManager.GetGameVersion(Path.Combine(InstallPath, Game.ExecutableFilename));
        }

        /// <summary>
        /// Every chosen add-on is queued for download with transactions suppressed, but its
        /// dependencies are not resolved here.
        /// </summary>
        public void UpdateAll(bool isAutoUpdate) {
            List<CInstalledAddOn> outOfDate = null;
            if (isAutoUpdate) {
                outOfDate = InstalledAddOns.Where(p => p.IncludeInUpdateAll && p.PreferenceAutoInstallUpdates == true).ToList();
            }
            else {
                outOfDate = InstalledAddOns.Where(p => p.IncludeInUpdateAll).ToList();
            }
            if (outOfDate.Count == 0)
                return;

            foreach (CInstalledAddOn addon in outOfDate)
                UpdateAddOn(addon.Id, addon.LatestFile, true, false);

        }


        /// <summary>
        /// Launches the currently selected game.
        /// </summary>
        public void LaunchGame() {

            if (File.Exists(LauncherPath)) {

                Process pLaunch = new Process();
                pLaunch.StartInfo.FileName = LauncherPath;
                pLaunch.StartInfo.WorkingDirectory = InstallPath;

                try {

                    pLaunch.Start();

                } catch { }

            }

        }


        /// <summary>
        /// Resets the GUID and writes it to the disk again
        /// </summary>
        public void ResetGuid() {

            mGuid = CUtility.NextGuid;
            WriteGuidToDisk();

        }


        /// <summary>
        /// Fires when the scan is complete
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ScanWorker_Completed(object sender, RunWorkerCompletedEventArgs e) {

            // A cancelled or faulted scan still raises ScanComplete and resets the status. The
            // success flag is not passed on to listeners.
            bool success = !e.Cancelled && e.Error == null;
            DoScanComplete(success);

        }

        /// <summary>
        /// Fires when the scan has work to do
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ScanWorker_DoWork(object sender, DoWorkEventArgs e) {

            // This raises ScanStarted on the worker thread, not the UI thread. IsScanning and
            // StatusText notifications are likewise raised from this background thread.
            if (ScanStarted != null)
                ScanStarted(this, null);

            IsScanning = true;
            StatusText = "Scanning addons...";

            // Entries whose files vanished are dropped before fingerprinting, so the scan and
            // matching only see add-ons still present.
            ProcessInvalidInstalls();
            ScanAddons(_scanWorker);

            StatusText = "Checking for updates...";

            // Save out any transactions made in ScanAddons().
            try {
                SyncProfile.SaveTransactions();
            } catch (Exception ex) {
                Logger.Log("GameInstance - Failed to save AddonSync transactions. Details: {0}", ELogLevel.Error, ex.CompleteDetails());
            }

            // Sync, backup and auto-update run only after matching succeeds, so they act on an
            // installed list that is up to date.
            if (ProcessMatches()) {

                // START AddOnSync 

                // This makes sure that explicit syncs (or future automatic syncs) occur AFTER the scanner is done.
                // Bonus points: the actual update code re-scans AFTER an update is completed. Rad.
                if (SyncProfile.IsReady && SyncProfile.PreferenceAutoSync) {
                    StatusText = "Syncing addons...";

                    try {
                        SyncProfile.ApplySnapshot();
                    } catch (Exception ex) {
                        Logger.Log("GameInstance - Failed to apply AddonSync snapshot. Details: {0}", ELogLevel.Error, ex.CompleteDetails());
                    }

                }

                if (SyncProfile.IsReady && SyncProfile.PreferenceBackupSavedVariables) {
                    StatusText = "Backing up addon settings...";

                    try {
                        SyncProfile.AutoSaveBackup();
                    } catch (Exception ex) {
                        Logger.Log("GameInstance - Failed to backup addon settings. Details: {0}", ELogLevel.Error, ex.CompleteDetails());
                    }
                }


                // Auto-update follows premium status rather than PreferenceAutoInstallUpdates.
                // UpdateAll(true) then picks only add-ons whose own preference is explicitly true.
                if (AutoInstallUpdatesEnabled)
                {
                    UpdateAll(true);
                }

                // END AddonSync

            }

        }

        /// <summary>
        /// Fires when the scan has progress to update
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ScanWorker_ProgressChanged(object sender, ProgressChangedEventArgs e) {

            StatusProgress = e.ProgressPercentage;
            if (ScanProgress != null)
                ScanProgress(this, e);

        }


        /// <summary>
        /// Fires just after the scan is complete.
        /// </summary>
        private void DoScanComplete(bool success) {

            StatusProgress = 100;
            if (ScanComplete != null)
                ScanComplete(this, new CEventArgs<int>(OutOfDateCount));

            StatusText = "Scan Complete";
            IsScanning = false;

            // A separate thread clears the status text after 2 seconds, so "Scan Complete" stays
            // visible briefly without blocking the completion handler.
            Thread sTh = new Thread(DoScanFinalize);
            sTh.Name = "ScanFinalizeThread";
            sTh.Start();

        }


        private void DoScanFinalize() {

            // Wait 2 seconds
            Thread.Sleep(2000);

            // Revert back to our default status text
            StatusText = null;

        }


        /// <summary>
        /// When our installer is done processing, wipe the status text.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Instance_PropertyChanged(object sender, PropertyChangedEventArgs e) {

            // Does this instance still have pending installs? If so, we're still installing
            IsInstalling = CInstallManager.Instance.SafelyGetCountByInstance(Id) > 0;
            // Revert back to our default status so we'll see a box left over telling us how many are updating
            StatusText = null;

        }


        #region Scanner

        [NonSerialized]
        private BackgroundWorker _scanWorker;
        [NonSerialized]
        private CFingerprintManager _fingerprintManager;
        [NonSerialized]
        private int _outOfDateCount;
        [NonSerialized]
        private bool _isInstalling;
        [NonSerialized]
        private bool _isScanning;
        [NonSerialized]
        private int _displayedAddonsCount;

        private void ScanAddons(BackgroundWorker worker) {

            try {

                Scanner.ScanAddons(worker);

            } catch (Exception ex) {

                Logger.Log("CGameInstance - Exception occured during scan! Message: {0}", ELogLevel.Error, ex.CompleteDetails());

            }

        }


        #endregion


        /// <summary>
        /// Removes installed addons that have been deleted from the disk.
        /// </summary>
        private void ProcessInvalidInstalls() {

            List<int> pRemoveAddons = new List<int>();
            foreach (CInstalledAddOn installedAddon in InstalledAddOns) {

                if (!installedAddon.IsValidInstall())
                    pRemoveAddons.Add(installedAddon.Id);

            }


            foreach (int pCheckId in pRemoveAddons)
                RemoveAddOn(pCheckId);

        }

        private void ProcessWorkingCopies() {

            foreach (CInstalledAddOn installedAddon in InstalledAddOns) {

                installedAddon.IsWorkingCopy = CInstalledAddOnExtension.IsWorkingCopy(installedAddon, AddOnPath.FullName);

            }

        }

        /// <summary>
        /// Checks the addon for signs of being tainted and flags it as modified
        /// </summary>
        private void ProcessDirtyInstalls() {

            // Working copies are skipped, so ProcessWorkingCopies must run before this within
            // ProcessMatches.
            foreach (CInstalledAddOn pCheckInstalledAddon in InstalledAddOns.Where(p => !p.IsWorkingCopy)) {

                foreach (CAddOnModule pModule in pCheckInstalledAddon.InstalledFile.Modules) {

                    CScanResult pScanResult = CachedScans.FirstOrDefault(p => p.Foldername.ToLowerInvariant() == pModule.Foldername.ToLowerInvariant());
                    // If an expected module folder has no scan result, the add-on counts as
                    // modified. One flag is enough, so the inner loop stops there.
                    if (pScanResult == null) {

                        pCheckInstalledAddon.IsModified = true;
                        break;

                    } else {

                        // A fingerprint mismatch on its own does not mean the folder was modified,
                        // because a shared library folder can be updated by another add-on. The
                        // add-on is flagged only when this folder belongs to it alone.
                        if (pModule.Fingerprint != pScanResult.Fingerprint) { //check to see if its a version change or a modification

                            int pModuleRefCount = InstalledAddOns.Count(p => p.InstalledFile.Modules.Exists(q => q.Foldername.ToLowerInvariant() == pModule.Foldername.ToLowerInvariant())); //count references
                            if (pModuleRefCount == 1) { //only the current addon references this lib, so it must have been modified (tainted).
                                pCheckInstalledAddon.IsModified = true;
                                break;

                            }

                        }

                    }

                }

            }

        }

        /// <summary>
        /// Gets the unmatched scans.
        /// </summary>
        /// <param name="result">The result.</param>
        /// <returns></returns>
        private List<CScanResult> GetUnmatchedScans(CFingerprintMatchResult result) {

            // Only successful scans whose folder is not covered by any exact or partial match
            // module count as unmatched. Folder names are compared without regard to case.
            return CachedScans.Where(n =>
                n.Status == EScanResultStatus.Success &&
                !result.ExactMatches.Exists(p => p.File.Modules.Exists(q => q.Foldername.ToLowerInvariant() == n.Foldername.ToLowerInvariant())) &&
                !result.PartialMatches.Exists(p => p.File.Modules.Exists(q => q.Foldername.ToLowerInvariant() == n.Foldername.ToLowerInvariant()))).ToList();

        }

        /// <summary>
        /// Updates the previously matched.
        /// </summary>
        /// <param name="exactFingerprintMatches">The exact fingerprint matches.</param>
        /// <param name="partialFingerprintMatches">The partial fingerprint matches.</param>
        /// <param name="fuzzyMatches">The fuzzy matches.</param>
        /// <param name="repositoryMatches"></param>
        private void UpdatePreviouslyMatched(List<CFingerprintMatch> exactFingerprintMatches, List<CFingerprintMatch> partialFingerprintMatches, List<CFuzzyMatch> fuzzyMatches, List<CRepositoryMatch> repositoryMatches) {

            // This runs at most once every 30 minutes of UTC time. mLastPreviousMatchUpdate starts
            // at DateTime.MinValue, so the first call after load always proceeds.
            if (DateTime.UtcNow.Subtract(mLastPreviousMatchUpdate).TotalMinutes < 30) //cache data in memory for up to 30 minutes
                return;

            // The match list is every add-on ID the service returned in this pass, whether exact,
            // partial, fuzzy or repository. Only installed add-ons absent from all four lists get
            // their parent refreshed from the add-on database.
            List<int> matchedAddOns = exactFingerprintMatches.Select(n => n.Id).Union(partialFingerprintMatches.Select(n => n.Id)).Union(fuzzyMatches.Select(n => n.Id)).Union(repositoryMatches.Select(n => n.Id)).ToList();
            var addonsToUpdate = InstalledAddOns.Where(n => !matchedAddOns.Exists(q => q == n.Id)).ToList();

            // The timestamp is stamped even when nothing needs updating, so an empty pass still
            // starts the 30-minute wait.
            if (addonsToUpdate.Count == 0) {

                mLastPreviousMatchUpdate = DateTime.UtcNow;
                return;

            }

            //Update the database cache for the addons first
            CAddOnDatabase.Instance.UpdateCache(addonsToUpdate.Select(n => n.Id).ToList(), true);

            foreach (CInstalledAddOn pCheckAddon in addonsToUpdate) {

                CAddOn pPreviousParent = CAddOnDatabase.Instance.GetAddOnById(pCheckAddon.Id);
                if (pPreviousParent != null && pCheckAddon.ParentAddOn != pPreviousParent) {

                    pCheckAddon.ParentAddOn = pPreviousParent;
                    pCheckAddon.RefreshLatestFile();

                }

            }

            mLastPreviousMatchUpdate = DateTime.UtcNow;

        }

        /// <summary>
        /// Processes the fuzzy matches.
        /// </summary>
        /// <param name="unmatchedScans">The unmatched scans.</param>
        /// <returns></returns>
        private List<CFuzzyMatch> ProcessFuzzyMatches(List<CScanResult> unmatchedScans) {

            List<CFolderFingerprint> folderFingerprints =
                (from n in unmatchedScans
                 where InstalledAddOns.Count(p => p.InstalledFile.Modules.Exists(q => q.Foldername.ToLowerInvariant() == n.Foldername.ToLowerInvariant())) == 0
                 && !n.ContainsRepoFolder(AddOnPath) && n.IsQueryExpired
                 select new CFolderFingerprint() { Foldername = n.Foldername.ToLowerInvariant(), Fingerprints = n.IndividualFingerprints }).ToList();


            //Server response checks to ensure we have any matches to apply.
            List<CFuzzyMatch> fuzzyMatches = new List<CFuzzyMatch>();
            if (folderFingerprints.Count == 0)
                return fuzzyMatches;

            //Check for fuzzy matches
            try {

                // A service failure leaves the empty list in place, so the scan goes on without
                // fuzzy results.
                fuzzyMatches =
                    CServiceProxy.Instance.TryCall(svc => svc.GetFuzzyMatches(GameTypeId, folderFingerprints));

            } catch {
            }

            return fuzzyMatches;

        }


        private List<CRepositoryMatch> ProcessRepositoryMatches(List<CScanResult> unmatchedScans) {

            // Repository hints are checked only for folders that had no fingerprint match and
            // whose query cache has expired.
            List<CScanResult> pRepoScans = unmatchedScans.Where(n => n.ContainsRepoFolder(AddOnPath) && n.IsQueryExpired).ToList(); //We should only check for repository hints on fuzzy matches, no reason to check on matched or unknown addons

            List<CRepositoryMatch> pRepositoryMatches = new List<CRepositoryMatch>();
            if (pRepoScans.Count == 0) //none of the addons have an available repo
                return pRepositoryMatches;

            List<CRepositoryHint> repoHints = new List<CRepositoryHint>();
            foreach (CScanResult check in pRepoScans) {

                DirectoryInfo pRepoFolder = check.GetRepoFolder(AddOnPath);
                // Each folder's hint and each service lookup is isolated, so one failure skips
                // only that add-on.
                try {

                    CRepositoryHint pHint = CRepositoryHelper.GetRepositoryHint(pRepoFolder);
                    if (pHint != null)
                        repoHints.Add(pHint);

                } catch { }

            }

            foreach (CRepositoryHint pHint in repoHints) {

                try {

                    CRepositoryMatch match = CServiceProxy.Instance.TryCall(svc => svc.GetRepositoryMatchFromSlug(pHint.GameSlug, pHint.AddonSlug));
                    if (match != null) {
                        pRepositoryMatches.Add(match);
                    }
                } catch { }

            }

            return pRepositoryMatches;

        }

        /// <summary>
        /// This runs before the service is asked for matches. The removals it makes are recorded as
        /// sync uninstall transactions.
        /// </summary>
        private void ProcessMissingInstalls() {

            // OK so we want to find any installed addons that we can no longer find. Have to apply all installs and uninstalls before this step (so foldername removal doesn't remove our thing.)

            List<int> pAddonsToRemove = new List<int>();
            foreach (CInstalledAddOn pAddon in InstalledAddOns) {

                // An add-on is dropped only when none of its module folders scanned successfully.
                // If even one folder is present, it stays listed.
                if (!pAddon.InstalledFile.Modules.Exists(p => CachedScans.Exists(q => q.Status == EScanResultStatus.Success && q.Foldername.ToLowerInvariant() == p.Foldername.ToLowerInvariant())))
                    pAddonsToRemove.Add(pAddon.Id);

            }

            foreach (int pAddonId in pAddonsToRemove) {
                RemoveAddOn(pAddonId);
                SyncProfile.SaveTransaction(ESyncTransactionType.Uninstallation, pAddonId, 0);
            }

        }

        /// <summary>
        /// Processes the incorrect matches.
        /// </summary>
        /// <param name="matches">The matches.</param>
        private void ProcessIncorrectMatches(List<CFingerprintMatch> matches) {

            List<int> pIncorrectMatchIds = new List<int>();
            string pRootPath = this.AddOnPath.FullName;
            foreach (CFingerprintMatch match in matches) {

                int modCount = 0; // number of modules installed
                double modExpected = match.File.Modules.Count; // number of modules to be expected
                double modTotalCount = match.File.Modules.Count; // the default total number of modules
                // With three or more modules, only 75% of them must exist on disk, rounded half
                // away from zero. For example, 4 modules need 3, 5 modules need 3.75 rounded to 4,
                // and 6 modules need 4.5 rounded to 5. Files with one or two modules need every
                // folder present.
                if (match.File.Modules.Count >= 3) { // number of modules should now be 75% of total lib modules required
                    modExpected = Math.Round(modTotalCount * 0.75, MidpointRounding.AwayFromZero);
                }

                // If the directory check throws, modCount stays 0. The match is then dropped as
                // incorrect.
                try { // Get the count of libraries
                    modCount = match.File.Modules.Count(p => Directory.Exists(Path.Combine(pRootPath, p.Foldername)));
                } catch { }

                if (modCount < modExpected) // If we've matched less modules than expected, we have a bad match.  So yea.
                    pIncorrectMatchIds.Add(match.Id);

            }

            matches.RemoveAll(p => pIncorrectMatchIds.Contains(p.Id));

        }

        /// <summary>
        /// Processes the incorrect matches.
        /// </summary>
        /// <param name="matches">The matches.</param>
        /// <param name="result">The result.</param>
        private void processIncorrectMatches(List<CFuzzyMatch> matches, CFingerprintMatchResult result) {

            // A fuzzy match for an add-on the service already matched exactly or partially is
            // discarded, so that add-on is never processed twice in one pass.
            matches.RemoveAll(p => result.ExactMatches.Exists(q => q.Id == p.Id) || result.PartialMatches.Exists(q => q.Id == p.Id));

            List<int> pIncorrectMatchIds = new List<int>();
            foreach (CFuzzyMatch match in matches) {

                // For fuzzy matches the rule is stricter than for fingerprint matches: a single
                // missing module folder rejects the whole match.
                foreach (CAddOnModule module in match.File.Modules) {

                    //fuzzymatch has some completely inaccurate folderfoldername lib detections which means we have to double check here.
                    if (!Directory.Exists(Path.Combine(AddOnPath.FullName, module.Foldername))) {
                        pIncorrectMatchIds.Add(match.Id);
                        break;
                    }

                }

            }


            matches.RemoveAll(p => pIncorrectMatchIds.Contains(p.Id));

        }

        /// <summary>
        /// This returns false only when the service gives no usable result or an exception is
        /// caught. An empty scan returns true, and the caller then still runs sync, backup and
        /// auto-update.
        /// </summary>
        private bool ProcessMatches() {

            try {

                List<long> fingerprints = CachedScans.Where(n => n.Status == EScanResultStatus.Success).Select(n => n.Fingerprint).ToList();

                if (fingerprints.Count == 0) {

                    //just leave, nothing to do here.
                    Logger.Log("CGameInstance - No valid fingerprints were found in the folder at: " + InstallPath, ELogLevel.Info);
                    return true;
                }

                try {
                    ProcessMissingInstalls();
                } catch (Exception ex) {
                    Logger.Log("CGameInstance - Failure to process missing install matches! Message: {0}. Stack: {1}", ELogLevel.Info, ex.Message, ex.StackTrace);
                }

                //Check for matches
                CFingerprintMatchResult result =
                    CServiceProxy.Instance.TryCall(svc => svc.GetFingerprintMatches(fingerprints));

                // A null result, or one whose server cache is not built yet, ends matching without
                // touching the installed list. The caller then skips sync, backup and auto-update
                // for this scan.
                if (result == null || !result.IsCacheBuilt)
                    return false;

                //Process any incorrect matches the result may have given us, then continue
                ProcessIncorrectMatches(result.ExactMatches);
                ProcessIncorrectMatches(result.PartialMatches);
                ProcessWorkingCopies();

                List<CScanResult> unmatchedScans = GetUnmatchedScans(result);
                List<CRepositoryMatch> repositoryMatches = ProcessRepositoryMatches(unmatchedScans);
                // Repository folders are excluded from the fuzzy query, so no scan result is sent
                // down both paths.
                List<CFuzzyMatch> fuzzyMatches = ProcessFuzzyMatches(unmatchedScans);
                processIncorrectMatches(fuzzyMatches, result);



                //Update database cache in advance
                List<int> addonIds = result.ExactMatches.Select(n => n.Id).ToList();
                addonIds.AddRange(result.PartialMatches.Select(n => n.Id));
                addonIds.AddRange(repositoryMatches.Select(n => n.Id));
                addonIds.AddRange(fuzzyMatches.Select(n => n.Id));
                // The cache is filled in one batch before any ProcessMatch call, since
                // ProcessMatch looks each add-on up in the local cache and skips any it cannot
                // find.
                CAddOnDatabase.Instance.UpdateCache(addonIds, false);


                //Process the repository matches
                foreach (CRepositoryMatch repo in repositoryMatches) {

                    // Repository matches carry no installed file, so ProcessMatch falls back to
                    // the latest file and marks the add-on as a working copy.
                    ProcessMatch(repo.Id, null, repo.LatestFiles, false, true, false);

                }

                //Process all the exact matches
                foreach (CFingerprintMatch match in result.ExactMatches) {

                    ProcessMatch(match.Id, match.File, match.LatestFiles, false, false, false);

                }

                //Process all the partial matches
                foreach (CFingerprintMatch match in result.PartialMatches) {

                    // Partial matches whose file is missing a required dependency are not recorded
                    // as installed.
                    if (match.File.FileStatus != EFileStatus.MissingRequiredDependency)
                        ProcessMatch(match.Id, match.File, match.LatestFiles, false, false, false);

                }

                //Process all the fuzzy matches
                foreach (CFuzzyMatch match in fuzzyMatches) {

                    // Fuzzy matches skip the sync transaction and are flagged as fuzzy.
                    // ProcessMatch never auto-updates an add-on that is already listed from a
                    // fuzzy match.
                    ProcessMatch(match.Id, match.File, match.LatestFiles, true, false, true);

                }

                //Update our cached list of scan results if we don't have enough data
                UpdatePreviouslyMatched(result.ExactMatches, result.PartialMatches, fuzzyMatches, repositoryMatches);



                //Automatically install the profiler within the game directory
                InstallProfilerAddon(addonIds);


                //Look for projects that have hit any tainted file flags
                ProcessDirtyInstalls();

                UpdateAddonStatus(); //Refresh UI

            } catch (Exception ex) {

                Logger.Log("Failure to process matches! Message: {0}. Stack: {1}", ELogLevel.Info, ex.Message, ex.StackTrace);
                return false;
            }

            return true;

        }


        /// <summary>
        /// Finalizes the matches.
        /// </summary>
        /// <param name="addonID">The addon ID.</param>
        /// <param name="installedFile">The installed file.</param>
        /// <param name="latestFiles">The latest files.</param>
        private void ProcessMatch(int addonID, CAddOnFile installedFile, List<CAddOnFile> latestFiles, bool ignoreTransaction, bool isWorkingCopy, bool isFuzzyMatch) {
            CAddOn pAddon = CAddOnDatabase.Instance.GetAddOnById(addonID);
            if (pAddon == null) {
                Logger.Log("CGameInstance: Unable to find addon in local cache: {0}", ELogLevel.Error, addonID);
                return;
            }

            // With no fingerprint file, as for repository matches, the latest file is taken with
            // the alternate-file preference ignored.
            if (installedFile == null)
                installedFile = pAddon.GetLatestFile(EFileType.Beta, false, true); // installing from the start, and not from any prefered alternate

            if (installedFile == null) {
                Logger.Log("CGameInstance: Unable to install addon: {0}. No file exists.", ELogLevel.Error, addonID);
                return;
            }

            pAddon.LatestFiles = latestFiles;

            CInstalledAddOn pInstalledAddon = GetAddOnById(addonID);
            if (pInstalledAddon == null) {

                pInstalledAddon = InstallAddOn(addonID, installedFile, false, ignoreTransaction);
                if (pInstalledAddon == null) {
                    Logger.Log("CGameInstance: Unable to install addon: {0}. InstallAddon failed to return an instance.", ELogLevel.Error, addonID);
                    return;
                }

                if (isWorkingCopy && !pInstalledAddon.IsWorkingCopy)
                    pInstalledAddon.IsWorkingCopy = true;

                pInstalledAddon.IsFuzzyMatch = isFuzzyMatch;
            } else { //Only check for updates if this is a local instance

                    // Existing entries are updated only when the add-on is not ignored, not a
                    // working copy and not from a fuzzy match. downloadPackage is false here, so
                    // this only reassigns InstalledFile and queues no download.
                    if (!pInstalledAddon.Ignored && !pInstalledAddon.IsWorkingCopy && !isFuzzyMatch)
                    {
                        pInstalledAddon = UpdateAddOn(addonID, installedFile, false, ignoreTransaction);

                        if (pInstalledAddon == null)
                            return;
                    }
            }

            // This comparison is by reference, so a freshly cached CAddOn object always replaces
            // the old one.
            if (pInstalledAddon.ParentAddOn != pAddon)
                pInstalledAddon.ParentAddOn = pAddon;

            pInstalledAddon.RefreshLatestFile();

        }


        /// <summary>
        /// Invalidates the cached addon.
        /// </summary>
        /// <param name="addon">The addon.</param>
        public void InvalidateCachedAddon(CAddOn addon) {

            CInstalledAddOn pCheckAddon =
                mInstalledAddOns.FirstOrDefault(p => p.Id == addon.Id);

            if (pCheckAddon != null)
                pCheckAddon.ParentAddOn = addon;

        }


        #region Addon Helpers

        private void InstallProfilerAddon(List<int> detectedAddons) {

            // This installs nothing when uploads are off, when the game has no profiler (ID 0), or
            // when the profiler is already listed. detectedAddons is not used here.
            if (!PreferenceUploadProfile || Game.ProfilerAddOnId == 0 || AddOnIsInstalled(Game.ProfilerAddOnId))
                return;

            CAddOnDatabase.Instance.UpdateCache(Game.ProfilerAddOnId, false);

            CAddOn pProfiler = CAddOnDatabase.Instance.GetAddOnById(Game.ProfilerAddOnId);
            if (pProfiler == null || pProfiler.DefaultFile == null)
                return;

            // This passes downloadPackage true, so the profiler is queued for download and its
            // dependencies are resolved.
            InstallAddOn(Game.ProfilerAddOnId, pProfiler.DefaultFile, true, false);

        }


        private void RemoveAddOn(int pAddonId) {

            CInstalledAddOn pAddOn = GetAddOnById(pAddonId);
            if (pAddOn == null)
                return;

            mInstalledAddOns.RemoveSafely(pAddOn);

        }

        private void InsertAddOn(CInstalledAddOn pAddOn) {
            mInstalledAddOns.AddSafely(pAddOn);
        }

        /// <summary>
        /// Returns whether the addon specified exists locally or not.
        /// </summary>
        /// <param name="pAddOnId"></param>
        /// <returns></returns>
        public bool AddOnIsInstalled(int pAddOnId) {

            return GetAddOnById(pAddOnId) != null;

        }


        #region Install/Update/Uninstall


        /// <summary>
        /// Attempts to install an addon. Returns null if the addon is already installed, or if the code fails to install the addon.
        /// </summary>
        /// <param name="addonID"></param>
        /// <param name="file"></param>
        /// <param name="downloadPackage"></param>
        public CInstalledAddOn InstallAddOn(int addonID, CAddOnFile file, bool downloadPackage, bool ignoreTransaction) {

            // This returns null when the add-on is already listed. Callers such as ProcessMatch
            // treat null as a failure.
            if (AddOnIsInstalled(addonID) || file == null)
                return null;

            CAddOn pAddon = CAddOnDatabase.Instance.GetAddOnById(addonID);


            CInstalledAddOn installedAddon = new CInstalledAddOn(addonID, file, Id);
            // The entry is inserted before the install is queued. Because of that,
            // AddOnIsInstalled reports true during dependency resolution, which stops cycles from
            // reinstalling this add-on.
            InsertAddOn(installedAddon);

            if (downloadPackage) {

                CInstallManager.Instance.QueueInstall(this.Id, installedAddon, file);

                // Run any dependency checks here, since a new addon is being downloaded.
                if (!ignoreTransaction)
                    this.InstallAddOnDependencies(installedAddon, file);

            }

            // pAddon comes from the cache and may be null. The transaction dereferences it, so any
            // add-on installed without suppressing transactions must already be cached.
            if (!ignoreTransaction)
                SyncProfile.SaveTransaction(ESyncTransactionType.Installation, pAddon.Id, file.Id);

            if (AddonInstalled != null)
                AddonInstalled(installedAddon, new CEventArgs<CInstalledAddOn>(installedAddon));

            return installedAddon;

        }


        /// <summary>
        /// Updates an installed addon to the latest version currently available. If its already the latest version, this is a noop.
        /// </summary>
        /// <param name="addonID"></param>
        /// <param name="file"></param>
        /// <param name="downloadPackage"></param>
        public CInstalledAddOn UpdateAddOn(int addonID, CAddOnFile file, bool downloadPackage, bool suppressTransaction) {

            // installedAddon is not checked for null. If the add-on is not listed, the exception
            // is logged and null is returned.
            CInstalledAddOn installedAddon = GetAddOnById(addonID);

            try {

                // A transaction is recorded only when the file ID actually changes, so re-matching
                // the same file writes nothing.
                if (!suppressTransaction && installedAddon.InstalledFile.Id != file.Id)
                    SyncProfile.SaveTransaction(ESyncTransactionType.Update, installedAddon.Id, file.Id);

                if (downloadPackage) {

                    CInstallManager.Instance.QueueInstall(this.Id, installedAddon, file);

                    // Run any dependency checks here, since a new addon is being downloaded.
                    if (!suppressTransaction)
                        this.InstallAddOnDependencies(installedAddon, file);

                } else installedAddon.InstalledFile = file;

            } catch (Exception ex) {
                Logger.Log("CGameInstance - Error occured updating addon: {0}", ELogLevel.Error, ex.CompleteDetails());
            }

            return installedAddon;

        }


        /// <summary>
        /// Deletes the add-on.
        /// </summary>
        /// <param name="addonID">The addon ID.</param>
        /// <param name="deleteSavedVariables">If <c>True</c>, saved variables will be deleted.</param>
        public bool UninstallAddOn(int addonID, bool suppressTransaction, bool uninstallRequiredDependencies, bool deleteSavedVariables) {

            try {

                CInstalledAddOn installedAddon = GetAddOnById(addonID);
                if (installedAddon == null) return false;

                // Modules are deleted from disk before the list entry is removed. If deletion
                // throws, the entry stays and false is returned.
                installedAddon.DeleteModules(true);

                if (deleteSavedVariables)
                    installedAddon.DeleteSavedVariables();

                //out with the folders, out with the memories
                RemoveAddOn(addonID);

                // Dependencies are checked after this add-on has left the list, so GetRefCount no
                // longer counts it as a reference.
                UninstallAddOnDependencies(installedAddon, suppressTransaction, uninstallRequiredDependencies, deleteSavedVariables);

                if (!suppressTransaction)
                    SyncProfile.SaveTransaction(ESyncTransactionType.Uninstallation, installedAddon.Id, 0);
                
                RefreshOutOfDate();

                if (AddonUninstalled != null)
                    AddonUninstalled(installedAddon, new CEventArgs<int>(installedAddon.Id));

                return true;

            } catch (Exception ex) {

                Logger.Log("Error Deleting Addon! Message: {0}. Stack: {1}", ELogLevel.Error, ex.Message, ex.StackTrace);

            }

            return false;

        }


        private void UninstallAddOnDependencies(CInstalledAddOn installedAddon, bool suppressTransaction, bool uninstallDependencies, bool deleteSavedVariables) {

            // Grab the addon file
            CAddOnFile pAddOnFile = installedAddon.InstalledFile;

            // If the add-on has no dependencies, or if we don't want to uninstall dependencies, exit
            if (pAddOnFile.Dependencies == null || pAddOnFile.Dependencies.Count == 0 || !uninstallDependencies)
                return;

            // Loop through the required dependencies
            foreach (CAddOnFileDependency pDependency in pAddOnFile.Dependencies) {

                // We want to make sure this is required, the id isn't the same as the add-on we're trying to delete, and we actually have this installed
                if (pDependency.AddOnId != installedAddon.Id
                 && pDependency.IsAcceptable(pAddOnFile)
                 && AddOnIsInstalled(pDependency.AddOnId)) {

                    // Count how many other addons have this as a dependency
                    int refCount = pDependency.GetRefCount(InstalledAddOns);

                    // If the iteration didn't add a reference, we can safely remove it
                    if (refCount < 1)
                        UninstallAddOn(pDependency.AddOnId, suppressTransaction, uninstallDependencies, deleteSavedVariables);

                }

            }

        }


        private void InstallAddOnDependencies(CInstalledAddOn installedAddon, CAddOnFile file) {

            if (file.Dependencies == null || file.Dependencies.Count == 0)
                return;

            // Only dependencies that are missing and either uncached or holding stale cache data
            // get refreshed, in one batched call.
            List<int> pChecks = new List<int>();
            foreach (CAddOnFileDependency pDependency in file.Dependencies) {

                if (!AddOnIsInstalled(pDependency.AddOnId) && pDependency.IsAcceptable(file)) {

                    CAddOn pCacheAddOn = CAddOnDatabase.Instance.GetAddOnById(pDependency.AddOnId);
                    if (pCacheAddOn == null)
                        pChecks.Add(pDependency.AddOnId);
                    else if (pCacheAddOn.LatestFiles == null || pCacheAddOn.IsCacheExpired)
                        pChecks.Add(pDependency.AddOnId);

                }

            }

            // done like this so that we can batch the cache addon calls
            CAddOnDatabase.Instance.UpdateCache(pChecks, true);

            CAddOn pDependencyAddOn;
            CAddOnFile pDependencyFile;

            foreach (CAddOnFileDependency pDependency in file.Dependencies) {

                if (pDependency.IsAcceptable(file)) {
                    CInstalledAddOn metaCheck = this.GetAddOnById(pDependency.AddOnId);
                    // A dependency that is already listed and Ready is re-queued at its latest
                    // file with transactions suppressed. If it is listed in any other state, it is
                    // left alone as already in progress.
                    if (metaCheck != null && metaCheck.InstallState == EInstallState.Ready) {
                        UpdateAddOn(metaCheck.Id, metaCheck.LatestFile, true, true);
                    } else if (metaCheck != null)
                        continue;

                    pDependencyAddOn = CAddOnDatabase.Instance.GetAddOnById(pDependency.AddOnId);

                    if (pDependencyAddOn == null) {
                        Logger.Log("CGameInstance - installAddOnDependencies failed. Addon not found: {0}.", ELogLevel.Error, pDependency.AddOnId);
                        continue;
                    }

                    // The dependency file follows the parent add-on's release type and this
                    // instance's alternate-file preference.
                    pDependencyFile = pDependencyAddOn.GetLatestFile(installedAddon.PreferenceReleaseType, PreferenceAlternateFile, true);

                    if (pDependencyFile == null) {
                        Logger.Log("CGameInstance - installAddOnDependencies failed. File not found for addon: {0}.", ELogLevel.Error, pDependency.AddOnId);
                        continue;
                    }

                    // Dependencies are installed with transactions enabled, so their own
                    // dependencies are resolved recursively.
                    this.InstallAddOn(pDependencyAddOn.Id, pDependencyFile, true, false);

                }

            }

        }

        #endregion

        #endregion

    }

}
