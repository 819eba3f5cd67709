/*
 * Holds one add-on as installed in one game instance. Ids, the installed file, preferences, dates
 * and status are serialized. Links to the game instance, parent add-on, latest file and category,
 * plus cached lowered strings, are NonSerialized and reloaded lazily from singleton databases when
 * first read. Changing a preference recomputes LatestFile through getLatestFile and then calls
 * RefreshStatus. RefreshStatus derives Status from HasUpdate and DateUpdated and asks the game
 * instance to refresh its out-of-date state. Setters raise PropertyChanged for their own property
 * and for the display and sort properties derived from it, so bound views re-read them.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Dratavo.FenlaLia.Enumerations;
using Dratavo.AddOns;

namespace Dratavo.FenlaLia.Common
{
    [Serializable]
    public class CInstalledAddOn : INotifyPropertyChanged, IAddOn
    {
        private int mGameInstanceId;
        private int mAddOnId;
        private CAddOnFile mInstalledFile;
        private EFileType mPreferredReleaseType;
        private Boolean mPreferenceAlternateFile;
        private Boolean mPreferenceIsIgnored;
        /// <summary>
        /// Null means no preference of its own, so the getter falls back to the game instance's
        /// setting.
        /// </summary>
        private bool? mPreferenceAutoInstallUpdates;
        private DateTime mDateInstalled;
        private DateTime mDateUpdated;
        private EAddOnStatus mStatus;
        /// <summary>
        /// NonSerialized fields are null or default after deserialization, which is why their
        /// getters below reload them on first access instead of trusting the field.
        /// </summary>
        [NonSerialized]
        private CGameInstance _gameInstance;
        [NonSerialized]
        private CAddOnFile _latestFile;
        [NonSerialized]
        private string _downloadStatus;
        [NonSerialized]
        private Int32 _downloadProgress;
        [NonSerialized]
        private CAddOn _parentAddon;
        [NonSerialized]
        private CCategory _primaryCategory;
        [NonSerialized]
        private string _listNameLowered;
        [NonSerialized]
        private string _listAuthorLowered;
        [NonSerialized]
        private string _listCategoryLowered;
        [NonSerialized]
        private string _downloadStatusMessage;
        [NonSerialized]
        private EInstallState _installState;

        #region Properties
        #region IAddOn Members

        /// <summary>
        /// Auto-install needs a premium session from the service proxy singleton and an add-on that
        /// is not off-site.
        /// </summary>
        public bool IsAutoInstallable { get { return BaseSingleton<CServiceProxy>.Instance.IsPremium && !IsOffSite; } }
        public bool? PreferenceAutoInstallUpdates 
        {
            get
            {
                // Off-site add-ons report false rather than null, whatever preference is stored.
                if (IsOffSite)
                {
                    return false;
                }
                if ( !mPreferenceAutoInstallUpdates.HasValue )
                {
                    return GameInstance.PreferenceAutoInstallUpdates;
                }
                return mPreferenceAutoInstallUpdates.Value;
            }
            set
            {
                // The nullable comparison treats null to null as equal, so reassigning null raises
                // no event.
                if (mPreferenceAutoInstallUpdates != value)
                {
                    mPreferenceAutoInstallUpdates = value;
                    OnPropertyChanged("PreferenceAutoInstallUpdates");
                }
            }
        }
        public bool IncludeInUpdateAll
        {
            get
            {
                // Every condition must hold. An update that is installing, unconfirmed, modified,
                // a working copy, off-site, ignored or lacking a downloadable file is left out of
                // a bulk update.
                return HasUpdate && HasFile && !Ignored && !IsInstalling && !IsWorkingCopy && !IsFuzzyMatch && !IsModified && !IsOffSite;
            }
        }

        public string Empty
        {
            get
            {
                return string.Empty;
            }
        }
        
        public bool HasUpdate
        {
            get
            {
                // A working copy never reports an update, whatever files the server lists.
                if (IsWorkingCopy) return false;
                if (LatestFile != null)
                {
                    // When no newer file is found, getLatestFile falls back to the installed file,
                    // so the ids match here and no update is reported.
                    if (InstalledFile.Id == LatestFile.Id) return false;
                    // Either condition is enough. If the installed file is dated a day before the
                    // latest, that is an update. If the dates match but the latest is alternate,
                    // the preference is alternate and the installed file is not, that is also an
                    // update.
                    if ((InstalledFile.FileDate < LatestFile.FileDate) || (InstalledFile.IsAlternate != LatestFile.IsAlternate && LatestFile.IsAlternate == PreferenceAlternateFile)) return true;
                }
                return false;
            }
        }

        public bool IsInstalling
        {
            get
            {
                // Every state other than None and Installed counts as installing, for example
                // Update.
                return InstallState != EInstallState.None && InstallState != EInstallState.Installed;
            }
        }

        public bool IsOffSite
        {
            get
            {
                // Reading this loads ParentAddOn from the add-on database if it is not cached yet.
                return ParentAddOn.Status == Dratavo.AddOns.EProjectStatus.OffSite;
            }
        }

        public string DownloadSource
        {
            get
            {
                // On-site add-ons return a fixed label. Off-site ones return the domain from
                // ExternalUrlDomain.
                if (!IsOffSite) return "Dratavo.com";
                return ExternalUrlDomain;
            }
        }

        private string ExternalUrlDomain
        {
            get
            {
                return "WowInterface.com";
            }
        }

        public bool HasFile
        {
            get
            {
                // A file counts only when it has a download URL and is not marked Deleted.
                return !String.IsNullOrEmpty(LatestFile.DownloadURL) && LatestFile.FileStatus != EFileStatus.Deleted;
            }
        }
        public int PreferenceReleaseTypeSort
        {
            get
            {
                // Exposes the release type's sort index so columns order by rank rather than by
                // enum name.
                return EFileTypeExtension.SortIndex(PreferenceReleaseType);
            }
        }
        public EFileType PreferenceReleaseType
        {
            get
            {
                return mPreferredReleaseType;
            }
            set
            {
                if (mPreferredReleaseType != value)
                {
                    mPreferredReleaseType = value;
                    // LatestFile is recomputed before the notification and before RefreshStatus,
                    // because HasUpdate reads LatestFile and would otherwise judge against the old
                    // preference.
                    LatestFile = this.getLatestFile();
                    OnPropertyChanged("PreferenceReleaseType");
                    RefreshStatus();
                }
            }
        }
        public bool PreferenceAlternateFile
        {
            get
            {
                return mPreferenceAlternateFile;
            }
            set
            {
                if (mPreferenceAlternateFile != value)
                {
                    mPreferenceAlternateFile = value;
                    LatestFile = this.getLatestFile();
                    OnPropertyChanged("PreferenceAlternateFile");
                    RefreshStatus();
                }
            }
        }
        public bool PreferenceIsIgnored
        {
            get
            {
                return mPreferenceIsIgnored;
            }
            set
            {
                // There is no equality check, so every assignment raises all three events. Status
                // itself is not changed here; the Ignored setter does that.
                mPreferenceIsIgnored = value;
                OnPropertyChanged("PreferenceIsIgnored");
                OnPropertyChanged("Status");
                OnPropertyChanged("Ignored");
            }
        }
        public string AcceptMatchTooltip {
            get
            {
                // Returns null, and so no tooltip, unless this is an unconfirmed match with a
                // module list to show.
                if (!IsFuzzyMatch || InstalledFile == null || InstalledFile.Modules == null) return null;
                List<String> moduleFolders = InstalledFile.Modules.Select(n => n.Foldername).ToList();

                return "Click here to accept this match, and allow the FenlaLia to re-install the indicated version." + Environment.NewLine + "Folders included in this addon: " + String.Join(", ", moduleFolders.ToArray());
            }
        }
        public IEnumerable<String> Foldernames
        {
            get
            {
                // Folder names are sorted alphabetically, one per module of the installed file.
                return InstalledFile.Modules.OrderBy(n => n.Foldername).Select(n => n.Foldername);
            }
        }
        public CAddOnFile InstalledFile
        {
            get
            {
                return mInstalledFile;
            }

            set
            {
                // Assigning a file always clears the modified and unconfirmed flags. The
                // working-copy flag is re-checked against the add-on path only if it was already
                // set. All of this happens even when the file turns out to be unchanged.
                if (IsModified) IsModified = false;
                if (IsWorkingCopy) IsWorkingCopy = CInstalledAddOnExtension.IsWorkingCopy(this, GameInstance.AddOnPath.FullName);
                if (IsFuzzyMatch) IsFuzzyMatch = false;

                // Only a file that differs in id or module fingerprints replaces the field and
                // raises the change events.
                if (IsFileDifferent(value))
                {
                    mInstalledFile = value;
                    // If the installed file ranks below the current preference, the preference
                    // drops to the file's type. Example: file index 1 with preference index 2 sets
                    // the preference to the file's type. Through the PreferenceReleaseType setter
                    // this also recomputes LatestFile and status.
                    if (mInstalledFile.ReleaseType.SortIndex() < PreferenceReleaseType.SortIndex())
                        PreferenceReleaseType = mInstalledFile.ReleaseType;
                    OnPropertyChanged("InstalledFile");
                    OnPropertyChanged("CurrentFile");
                    OnPropertyChanged("InstalledFileName");
                    OnPropertyChanged("InstalledFileNameSort");
                    OnPropertyChanged("InstalledFileDate");
                    OnPropertyChanged("InstalledFileReleaseType");
                    OnPropertyChanged("InstalledFileReleaseTypeSort");
                    OnPropertyChanged("HasUpdate");
                }
            }
        }
        /// <summary>
        /// Reports a difference when there is no current file, the ids differ, the current module
        /// list is missing, the module counts differ, or the fingerprint sets differ.
        /// SymmetricExceptWith keeps only the fingerprints found in exactly one side. Example: {10,
        /// 20} against {10, 30} leaves {20, 30}, a count of 2, so the files differ.
        /// </summary>
        private bool IsFileDifferent(CAddOnFile file)
        {
            if (mInstalledFile == null) return true;
            if (mInstalledFile.Id != file.Id) return true;
            if (mInstalledFile.Modules == null) return true;
            if (mInstalledFile.Modules.Count != file.Modules.Count) return true;
            HashSet<long> fingerprints = new HashSet<long>(mInstalledFile.Modules.Select(p => p.Fingerprint));
            fingerprints.SymmetricExceptWith(file.Modules.Select(p => p.Fingerprint));
            if (fingerprints.Count > 0) return true;
            return false;
        }

        public DateTime InstalledFileDate
        {
            get
            {
                return mInstalledFile.FileDate;
            }
        }

        public DateTime LatestFileDate
        {
            get
            {
                return this.LatestFile.FileDate;
            }
        }
        public string InstalledFileName
        {
            get
            {
                // Working copies show a fixed label instead of the server file name.
                if (IsWorkingCopy)
                {
                    return "Development Version";
                }
                return InstalledFile.FileName;
            }
        }
        /// <summary>
        /// The file-name column sorts by file date, not alphabetically.
        /// </summary>
        public DateTime InstalledFileNameSort
        {
            get
            {
                return InstalledFile.FileDate;
            }
        }
        public EFileType InstalledFileReleaseType
        {
            get
            {
                return InstalledFile.ReleaseType;
            }
        }
        public int InstalledFileReleaseTypeSort
        {
            get
            {
                return EFileTypeExtension.SortIndex(InstalledFile.ReleaseType);
            }
        }
        public EFileType LatestFileReleaseType
        {
            get
            {
                return LatestFile.ReleaseType;
            }
        }
        public int LatestFileReleaseTypeSort
        {
            get
            {
                return EFileTypeExtension.SortIndex(LatestFile.ReleaseType);
            }
        }
        /// <summary>
        /// An alias of InstalledFile; the InstalledFile setter raises events for both names.
        /// </summary>
        public CAddOnFile CurrentFile
        {
            get
            {
                return InstalledFile;
            }
        }
        public string LatestFileName
        {
            get
            {
                return LatestFile.FileName;
            }
        }
        public DateTime LatestFileNameSort
        {
            get
            {
                return LatestFile.FileDate;
            }
        }

        /// <summary>
        /// Asks CAddOnExtension for the newest file of the parent add-on matching the preferred
        /// release type and alternate flag. If none is found it returns the installed file, so
        /// HasUpdate then sees equal ids.
        /// </summary>
        private CAddOnFile getLatestFile()
        {
            CAddOnFile latestFile = CAddOnExtension.GetLatestFile(ParentAddOn, PreferenceReleaseType, PreferenceAlternateFile, false);
            if (latestFile == null)
            {
                latestFile = InstalledFile;
            }
            return latestFile;
        }
        public CAddOnFile LatestFile
        {
            get
            {
                // The cached value is empty on a new or deserialized object and is filled on first
                // read.
                if (_latestFile == null)
                {
                    _latestFile = getLatestFile();
                }
                return _latestFile;
            }

            set
            {
                // The value is replaced only when nothing is cached or the id differs. Reassigning
                // the same file raises no events.
                if (_latestFile == null || _latestFile.Id != value.Id)
                {
                    _latestFile = value;
                    OnPropertyChanged("LatestFile");
                    OnPropertyChanged("LatestFileDate");
                    OnPropertyChanged("LatestFileName");
                    OnPropertyChanged("LatestFileNameSort");
                    OnPropertyChanged("LatestFileReleaseType");
                    OnPropertyChanged("LatestFileReleaseTypeSort");
                }
            }
        }
        /// <summary>
        /// Returns the add-on's id, not an id unique to this install.
        /// </summary>
        public int Id { get{ return mAddOnId; } }

        public DateTime DateInstalled
        {
            get
            {
                return mDateInstalled;
            }
            set
            {
                mDateInstalled = value;
                OnPropertyChanged("DateInstalled");
            }
        }

        public string ListDateUpdated
        {
            get
            {
                // Example: if DateUpdated is more than six months before now in UTC, the fixed
                // text is shown. The main constructor backdates DateUpdated by one year, so a
                // fresh install shows it until an update sets the date.
                if (DateUpdated.AddMonths(6) < DateTime.UtcNow)
                    return "Never Updated";
                // The stored UTC value is converted to local time for display.
                return DateUpdated.ToLocalTime().ToString();
            }
        }

        public DateTime DateUpdated
        {
            get
            {
                return mDateUpdated;
            }
            set
            {
                mDateUpdated = value;
                OnPropertyChanged("DateUpdated");
                // ListDateUpdated is derived from this date, so it is announced too.
                OnPropertyChanged("ListDateUpdated");
            }
        }


        public string DownloadStatus
        {
            get
            {
                return _downloadStatus;
            }
            set
            {
                _downloadStatus = value;
                OnPropertyChanged("DownloadStatus");
            }
        }

        public int DownloadProgress
        {
            get
            {
                return _downloadProgress;
            }
            set
            {
                _downloadProgress = value;
                OnPropertyChanged("DownloadProgress");
            }
        }

        public CAddOn ParentAddOn
        {
            get
            {
                if (_parentAddon == null)
                {
                    // Loaded by add-on id from the database singleton on first access. The setter
                    // replaces the cache without raising any event.
                    _parentAddon = CAddOnDatabase.Instance.GetAddOnById(mAddOnId);
                }

                return _parentAddon;
            }

            set
            {
                if (_parentAddon != value)
                {
                    _parentAddon = value;
                }
            }
        }

        #endregion

        #region PropertyChanged Events
        /// <summary>
        /// The field target keeps event subscribers out of the serialized graph.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            // Copying the handler to a local means an unsubscribe between the null check and the
            // call cannot make the call fail.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        public CGameInstance GameInstance
        {
            get
            {
                if (_gameInstance == null)
                {
                    // Resolved by the stored game instance id on first access and then cached.
                    _gameInstance = CGameInstanceDatabase.Instance.GetGameInstance(mGameInstanceId);
                }
                return _gameInstance;
            }
        }
        #endregion

        public CInstalledAddOn()
        {
            // Sets add-on id 0, status UpToDate, no ignore flag, and both dates to now.
            this.setDefaults();
        }

        public CInstalledAddOn(int pAddOnId, CAddOnFile pFile, int pGameInstanceId)
        {
            this.setDefaults();

            // Overrides the date set by setDefaults so a new install starts a year old. It is then
            // neither NewlyUpdated in RefreshStatus nor dated in ListDateUpdated.
            mDateUpdated = DateTime.UtcNow.AddYears(-1);
            mAddOnId = pAddOnId;
            mInstalledFile = pFile;
            mGameInstanceId = pGameInstanceId;

            // The preference takes the lower-ranked of the file's release type and the game
            // instance default, the same rule the InstalledFile setter applies.
            if (pFile.ReleaseType.SortIndex() < GameInstance.PreferenceReleaseType.SortIndex())
            {
                mPreferredReleaseType = pFile.ReleaseType;
            }
            else
            {
                mPreferredReleaseType = GameInstance.PreferenceReleaseType;
            }
            // Copies the game instance's current setting, so later changes to that default do not
            // reach this add-on unless its own value is reset to null.
            mPreferenceAutoInstallUpdates = GameInstance.PreferenceAutoInstallUpdates;
            mPreferenceAlternateFile = pFile.IsAlternate;
            _installState = EInstallState.None;
            // Fields are assigned directly, so no events and no RefreshStatus run while
            // constructing. mGameInstanceId must be set before any GameInstance read above, which
            // the order here ensures.
            mIsWorkingCopy = CInstalledAddOnExtension.IsWorkingCopy(this, GameInstance.AddOnPath.FullName);
        }
        public void RefreshLatestFile()
        {
            // The LatestFile setter raises events only if the id changed; status is not recomputed
            // here.
            LatestFile = getLatestFile();
        }

        public void RefreshStatus()
        {
            // An ignored add-on keeps its status. Otherwise the checks run in order: a pending
            // update gives UpdateAvailable; a former UpdateAvailable becomes UpToDate;
            // NewlyUpdated older than a day becomes UpToDate; an update within the last day gives
            // NewlyUpdated. Example: updated three hours ago, no update, status UpToDate gives
            // NewlyUpdated.
            if (this.Status != EAddOnStatus.Ignore)
            {
                if (HasUpdate)
                {
                    Status = EAddOnStatus.UpdateAvailable;
                }
                else if (Status == EAddOnStatus.UpdateAvailable && !HasUpdate)
                {
                    Status = EAddOnStatus.UpToDate;
                }
                else if (Status == EAddOnStatus.NewlyUpdated && DateUpdated < DateTime.UtcNow.AddDays(-1))
                {
                    Status = EAddOnStatus.UpToDate;
                }
                else if (DateUpdated > DateTime.UtcNow.AddDays(-1))
                {
                    Status = EAddOnStatus.NewlyUpdated;
                }
            }
            // The game instance is told to refresh even when the add-on is ignored.
            GameInstance.RefreshOutOfDate();
        }

        private void setDefaults()
        {
            mDateInstalled = DateTime.UtcNow;
            mDateUpdated = mDateInstalled;
            mAddOnId = 0;
            mStatus = EAddOnStatus.UpToDate;
            mPreferenceIsIgnored = false;
        }


        public CCategory PrimaryCategory
        {
            get
            {
                if (_primaryCategory == null)
                {
                    // Looked up in the category database by the parent add-on's primary category
                    // id, then cached.
                    _primaryCategory = CCategoryDatabase.Instance.GetById(PrimaryCategoryId);
                }
                return _primaryCategory;
            }
        }
        public string IconSort
        {
            get
            {
                return PrimaryCategory.Name;
            }
        }
        public Bitmap Icon
        {
            get
            {
                return PrimaryCategory.Icon;
            }
        }
        private int mRating;
        public int Rating
        {
            get
            {
                // Zero means no rating of its own, so the parent add-on's rating is returned.
                if( mRating == 0 )
                {
                    return ParentAddOn.Rating;
                }
                return mRating;
            }
            set{
                if( mRating != value )
                {
                    mRating = value;
                    this.OnPropertyChanged("Rating");
                }
            }
        }
        public string Name
        {
            get
            {
                return ParentAddOn.Name;
            }
        }
        public string Summary
        {
            get
            {
                return ParentAddOn.Summary;
            }
        }

        public string NameLowered
        {
            get
            {
                // Computed on first read and not recomputed afterwards.
                if (_listNameLowered == null)
                {
                    _listNameLowered = Name.ToLowerInvariant();
                }
                return _listNameLowered;
            }
        }
        public string PrimaryAuthorLowered
        {
            get
            {
                if (_listAuthorLowered == null)
                {
                    _listAuthorLowered = PrimaryAuthor.ToLowerInvariant();
                }
                return _listAuthorLowered;
            }
        }
        public string CategoriesLowered
        {
            get
            {
                if (_listCategoryLowered == null)
                {
                    _listCategoryLowered = CategoryList.ToLowerInvariant();
                }
                return _listCategoryLowered;
            }
        }

        public string StatusNameSortValue
        {
            get
            {
                // The rank is a single digit, so string order follows rank and then name. Example:
                // an add-on with an update named alpha gives "1alpha", which sorts before
                // "4alpha".
                return StatusSortValue + NameLowered;
            }
        }

        public int StatusSortValue
        {
            get
            {
                // Ignore is checked first, so an ignored unconfirmed match still ranks 9.
                if(Status == EAddOnStatus.Ignore)
                {
                    return 9;
                }
                if (IsFuzzyMatch)
                {
                    return 2;
                }
                if (Status == EAddOnStatus.UpdateAvailable)
                {
                    return 1;
                }
                return 4;
            }
        }
        private bool mIsModified;
        public bool IsModified
        {
            get
            {
                return mIsModified;
            }
            set
            {
                if (mIsModified != value)
                {
                    mIsModified = value;
                    OnPropertyChanged("IsModified");
                    // StatusText shows Modified from this flag, so it is announced as well.
                    OnPropertyChanged("StatusText");
                }
            }
        }

        private bool mIsWorkingCopy;
        public bool IsWorkingCopy
        {
            get
            {
                return mIsWorkingCopy;
            }
            set
            {
                if (mIsWorkingCopy != value)
                {
                    mIsWorkingCopy = value;
                    OnPropertyChanged("IsWorkingCopy");
                    OnPropertyChanged("StatusText");
                    OnPropertyChanged("InstalledFileName");
                }
            }
        }

        private bool mIsFuzzyMatch;
        public bool IsFuzzyMatch
        {
            get
            {
                return mIsFuzzyMatch;
            }
            set
            {
                if (mIsFuzzyMatch != value)
                {
                    mIsFuzzyMatch = value;
                    OnPropertyChanged("IsFuzzyMatch");
                    OnPropertyChanged("StatusText");
                    OnPropertyChanged("StatusNameSortValue");
                }
            }
        }

        public EAddOnStatus Status
        {
            get
            {
                return mStatus;
            }
            set
            {
                if (mStatus != value)
                {
                    mStatus = value;
                    OnPropertyChanged("Status");
                    OnPropertyChanged("StatusText");
                    OnPropertyChanged("StatusNameSortValue");
                    // Setting NewlyUpdated triggers RefreshStatus at once. That may replace it
                    // with UpdateAvailable when an update is pending, or with UpToDate when
                    // DateUpdated is over a day old. When it stays, the re-entrant call assigns
                    // the same value, which raises nothing, so the recursion ends.
                    if (value == EAddOnStatus.NewlyUpdated)
                    {
                        this.RefreshStatus();
                    }
                }
            }
        }

        public string StatusText
        {
            get
            {
                // The checks give this precedence: ignored, then unconfirmed match, then working
                // copy, then modified, and only then the plain status.
                if (Status == EAddOnStatus.Ignore)
                {
                    return "Ignored";
                }
                if (IsFuzzyMatch)
                {
                    return "Unconfirmed";
                }
                if (IsWorkingCopy)
                {
                    return "Working Copy";
                }
                if ( IsModified )
                {
                    return "Modified";
                }
                switch (Status)
                {
                    case EAddOnStatus.Ignore:
                        return "Ignored";
                    case EAddOnStatus.UpToDate:
                        return "Up to Date";
                    case EAddOnStatus.UpdateAvailable:
                        return "New Version Available";
                    case EAddOnStatus.NewlyUpdated:
                        return "Recently Updated";
                    case EAddOnStatus.WorkingCopy:
                        return "Working Copy";
                    default:
                        // Any other status is shown by its enum name.
                        return Status.ToString();
                }
            }
        }

        public bool Ignored
        {
            get
            {
                return mStatus == EAddOnStatus.Ignore;
            }
            set
            {
                if (value)
                {
                    // The status is set directly and then recomputed by RefreshStatus. For
                    // example, un-ignoring an add-on with a pending update ends at UpdateAvailable
                    // rather than UpToDate.
                    Status = EAddOnStatus.Ignore;
                }
                else
                {
                    Status = EAddOnStatus.UpToDate;
                }
                OnPropertyChanged("Ignored");
                RefreshStatus();
            }
        }

        public string DownloadStatusMessage
        {
            get
            {
                return _downloadStatusMessage;
            }
            set
            {
                if (value != _downloadStatusMessage)
                {
                    _downloadStatusMessage = value;
                    this.OnPropertyChanged("DownloadStatusMessage");
                }
            }
        }

        public EInstallState InstallState
        {
            get
            {
                return _installState;
            }
            set
            {
                if (_installState != value)
                {
                    bool notifyIsInstalling = false;
                    // IsInstalling is notified when leaving None or Installed, or entering
                    // None, Update or Installed.
                    if (_installState == EInstallState.None || _installState == EInstallState.Installed || value == EInstallState.None || value == EInstallState.Update || value == EInstallState.Installed)
                    {
                        notifyIsInstalling = true;
                    }
                    _installState = value;

                    if (notifyIsInstalling)
                    {
                        OnPropertyChanged("IsInstalling");
                    }
                    // Status is announced on every install state change even though its value is
                    // unchanged, so bound status displays re-read.
                    OnPropertyChanged("Status");
                    OnPropertyChanged("InstallState");
                }
            }
        }
        /// <summary>
        /// These display properties delegate to the parent add-on and load it if needed.
        /// </summary>
        public string PrimaryAuthor { get { return ParentAddOn.PrimaryAuthorName; } }

        public List<CAddOnAuthor> Authors { get { return ParentAddOn.Authors; } }
        public List<CAddOnCategory> Categories { get { return ParentAddOn.Categories; } }
        public string AuthorList
        {
            get
            {
                List<string> authorNames = new List<string>();
                foreach (CAddOnAuthor author in this.ParentAddOn.Authors)
                {
                    authorNames.Add(author.Name);
                }
                // Names are joined with a comma and space; an empty author list gives an empty
                // string.
                return String.Join(", ", authorNames.ToArray());
            }
        }

        public string CategoryList
        {
            get
            {
                List<string> categories = new List<string>();
                foreach (CAddOnCategory category in this.ParentAddOn.Categories)
                {
                    categories.Add(category.Name);
                }
                return String.Join(", ", categories.ToArray());
            }
        }
        public int PrimaryCategoryId
        {
            get
            {
                // Also used by PrimaryCategory to look up the cached category.
                return ParentAddOn.PrimaryCategoryId;
            }
        }

    }
}
