/*
 * Backs up and restores a game instance's add-on settings folder as a zip archive kept on the
 * client service. Backup fingerprints every settings file and folds them into one hash. It uploads
 * a new archive only when that hash differs from both the last value this profile saved and the
 * value the server records for the synced instance. Restore compares the same hash against the
 * server's value and skips the download when they match. Per-file hashes are cached by relative
 * path, so only new or expired files are read again.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using ICSharpCode.SharpZipLib.Zip;
using Dratavo.ClientService.Models;
using Dratavo.FenlaLia.Enumerations;
using Dratavo.Extensions;
using Dratavo.MurmurHash;
using System.Collections.Generic;
using Dratavo.AddOns;

namespace Dratavo.FenlaLia.Common
{
    [Serializable]
    public class CAddOnSettingsProfile
    {
        #region Globals

        /// <summary>
        /// Per-file scan results from the last fingerprint run. They are reused on the next run
        /// unless the file is gone or the scan reports itself expired.
        /// </summary>
        private List<CAddOnSettingsScan> _cachedScans;

        /// <summary>
        /// Hash of the last backup this instance confirmed as saved. It is zero until the first
        /// successful save.
        /// </summary>
        private long _currentFingerprint;

        private int mGameInstanceID;

        private int mSyncProfileID;

        /// <summary>
        /// The resolved game and synced instances are not serialized. After deserialization they
        /// are looked up again from the stored IDs on first access.
        /// </summary>
        [NonSerialized]
        private CGameInstance mGameInstance;

        [NonSerialized]
        private CSyncedGameInstance mSyncedGameInstance;

        #endregion Globals

        #region Constructors

        public CAddOnSettingsProfile()
        {
            _cachedScans = new List<CAddOnSettingsScan>();
            _currentFingerprint = 0;
        }

        public CAddOnSettingsProfile(Int32 gameInstanceID, Int32 syncProfileID)
            : this()
        {
            mGameInstanceID = gameInstanceID;
            mSyncProfileID = syncProfileID;
        }

        #endregion Constructors

        #region Properties

        private List<CAddOnSettingsScan> CachedScans
        {
            get
            {
                // This lazy guard means callers never see a null list, even if the field was
                // assigned null.
                if (_cachedScans == null)
                {
                    _cachedScans = new List<CAddOnSettingsScan>();
                }

                return _cachedScans;
            }
            set
            {
                _cachedScans = value;
            }
        }

        public CGameInstance GameInstance
        {
            get
            {
                if (mGameInstance == null)
                {
                    // The lookup result is cached. A changed mGameInstanceID would not be picked
                    // up once this field is set.
                    mGameInstance = CGameInstanceDatabase.Instance.GetGameInstance(mGameInstanceID);
                }

                return mGameInstance;
            }
        }

        public CSyncedGameInstance SyncedGameInstance
        {
            get
            {
                if (mSyncedGameInstance == null)
                {
                    mSyncedGameInstance = CSyncManager.Instance.GetSyncedGameInstance(mSyncProfileID);
                }

                return mSyncedGameInstance;
            }
        }

        public Int32 SyncProfileID
        {
            get
            {
                return mSyncProfileID;
            }
            set
            {
                mSyncProfileID = value;
            }
        }

        public DirectoryInfo RootFolder
        {
            get
            {
                // A new DirectoryInfo is built on every access, so its Exists reflects the disk at
                // the time of the call.
                return new DirectoryInfo(Path.Combine(GameInstance.InstallPath, GameInstance.Game.AddOnSettingsStartingFolder));
            }
        }

        #endregion Properties

        #region Methods

        #region Backup Methods

        /// <summary>
        /// Creates the settings root if needed and refreshes the sync cache. It returns early when
        /// the local hash already equals the server's last backup hash. Otherwise it downloads this
        /// profile's archive to a temp file and unpacks it over the root folder.
        /// </summary>
        public ERestoreBackupResult Restore()
        {
            if (!RootFolder.Exists)
            {
                try
                {
                    RootFolder.Create();
                }
                catch
                {
                    return ERestoreBackupResult.CouldNotCreateDirectory;
                }
            }

            // The cache is refreshed before the comparison so LastBackupFingerprint reflects the
            // server's latest value rather than a stale one.
            CSyncManager.Instance.UpdateCache(false);

            // Equal hashes mean the disk already matches the last backup.
            Int64 localFingerprint = GetFingerprint();
            if (localFingerprint == GameInstance.SyncProfile.SyncedGameInstance.LastBackupFingerprint)
            {
                return ERestoreBackupResult.AlreadyRestored;
            }

            // The archive is addressed by the current user ID and this profile's sync profile ID.
            String backupUrl = CClientServiceConstants.GetStaticUrl("backup/{0}/{1}.zip").FormatWith(CServiceProxy.Instance.UserID, mSyncProfileID);
            String downloadFile = Path.Combine(CUtility.TempPath, CUtility.UniqueNumber.ToString()) + ".zip";

            WebClient webClient = CHttpUtility.GetWebClient();
            webClient.UseDefaultCredentials = true;
            try
            {
                webClient.DownloadFile(backupUrl, downloadFile);
            }
            catch
            {
                return ERestoreBackupResult.WebClientException;
            }
            finally
            {
                webClient.Dispose();
            }

            // Exceptions from extraction are not caught here and propagate to the caller.
            ExtractBackupFile(downloadFile, RootFolder.FullName);

            return ERestoreBackupResult.Restored;
        }

        private static void ExtractBackupFile(String zipPath, String targetFolder)
        {
            String rootPath = Path.GetFullPath(targetFolder);
            // A trailing separator is required so that, for example, "C:\Settings" does not count
            // as containing "C:\SettingsOld\x".
            String rootPrefix = rootPath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? rootPath : rootPath + Path.DirectorySeparatorChar;

            using (ZipFile zipFile = new ZipFile(zipPath))
            {
                foreach (ZipEntry entry in zipFile)
                {
                    String targetPath = Path.GetFullPath(Path.Combine(rootPath, entry.Name));
                    // Entries whose resolved path lands outside the root, such as names containing
                    // "..\", are skipped without writing anything.
                    if (!targetPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (entry.IsDirectory)
                    {
                        Directory.CreateDirectory(targetPath);
                        continue;
                    }

                    if (!entry.IsFile)
                    {
                        continue;
                    }

                    // File entries may appear without a preceding directory entry, so the parent
                    // folder is created first. File.Create overwrites any existing file.
                    Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                    using (Stream input = zipFile.GetInputStream(entry))
                    using (FileStream output = File.Create(targetPath))
                    {
                        input.CopyTo(output);
                    }
                }
            }
        }

        /// <summary>
        /// Returns NoFilesFound when the folder is missing or empty. It returns IdenticalBackup
        /// only when the fresh hash matches both the locally confirmed hash and the server's hash.
        /// Any mismatch uploads a new archive.
        /// </summary>
        public ESaveBackupResult Backup()
        {
            if (!RootFolder.Exists)
            {
                return ESaveBackupResult.NoFilesFound;
            }

            long fingerprint = GetFingerprint();
            // GetFingerprint has just rebuilt CachedScans, so its count is the number of settings
            // files found right now.
            if (CachedScans.Count == 0)
            {
                return ESaveBackupResult.NoFilesFound;
            }

            if (fingerprint == _currentFingerprint && fingerprint == SyncedGameInstance.LastBackupFingerprint)
            {
                return ESaveBackupResult.IdenticalBackup;
            }

            return SaveBackupFile(fingerprint);
        }

        #endregion Backup Methods

        /// <summary>
        /// Refreshes CachedScans to match the current settings files and returns one combined hash
        /// over all per-file hashes.
        /// </summary>
        private long GetFingerprint()
        {   
            // 1. Cleanup
            try
            {
                // Failures in the existence check are swallowed; the rebuild below replaces the
                // list anyway.
                CachedScans.RemoveAll(p => !p.GetFullPath(RootFolder).Exists);
            }
            catch
            {
            }
            
            // 2. Get all files that we need to scan (this includes all files)
            FileInfo[] files = CGameExtension.GetAllSettingsFiles(
                GameInstance.Game, GameInstance.InstallPath, false).ToArray();

            // 3. Scan the new files, as required
            CAddOnSettingsScan currentScan = null;
            List<CAddOnSettingsScan> newScans = new List<CAddOnSettingsScan>();
            foreach (FileInfo file in files)
            {
                String relativePath = file.GetRelativePath(RootFolder);

                // Relative paths are compared case-insensitively, so "WTF\Config.wtf" reuses a
                // scan stored as "wtf\config.wtf".
                currentScan = CachedScans.FirstOrDefault(p => p.RelativePath.ToLowerInvariant() == relativePath.ToLowerInvariant());
                // Only files without a cached scan, or with an expired one, are read and hashed
                // again.
                if (currentScan == null || currentScan.IsExpired(RootFolder))
                {
                    currentScan = ScanFile(file);
                }

                newScans.Add(currentScan);
            }

            // Replacing the list drops scans for files that are no longer returned by the settings
            // file lookup.
            CachedScans = newScans;

            // 4. Create collective fingerprint
            List<long> fingerprints = CachedScans.Select(n => n.Fingerprint).ToList();
            // Sorting makes the result independent of file enumeration order.
            fingerprints.Sort();

            // Per-file hashes are joined as decimal text with no separator; hashes 12 and -7
            // become "12-7".
            String fingerprintString = String.Empty;
            foreach (long individualFingerprint in fingerprints)
            {
                fingerprintString += individualFingerprint.ToString();
            }

            byte[] stringBytes = System.Text.Encoding.ASCII.GetBytes(fingerprintString);
            // The joined text is hashed with MurmurHash2 using seed 1, the same seed ScanFile
            // uses.
            return MurmurHash2.GetHashCode(ref stringBytes, stringBytes.Length, 1);
        }

        /// <summary>
        /// Zips every cached file under its relative path into a temp archive and uploads it with
        /// the fingerprint and the primary screen size. It then re-reads the server's record to
        /// confirm the upload before updating local state.
        /// </summary>
        private ESaveBackupResult SaveBackupFile(long fingerprint)
        {
            String backupFile = Path.Combine(CUtility.TempPath, CUtility.UniqueNumber.ToString() + ".zip");

            using (ZipFile zipFile = ZipFile.Create(backupFile))
            {
                zipFile.BeginUpdate();

                foreach (CAddOnSettingsScan scan in CachedScans)
                {
                    // Entries are stored under RelativePath, which is the name ExtractBackupFile
                    // later resolves under the root folder.
                    zipFile.Add(scan.GetFullPath(RootFolder).FullName, scan.RelativePath);
                }

                zipFile.CommitUpdate();
                zipFile.Close();
            }

            using (FileStream backupStream = File.OpenRead(backupFile))
            {
                try
                {
                    CServiceProxy.Instance.SaveBackup(fingerprint, mSyncProfileID, (int)SystemParameters.PrimaryScreenHeight, (int)SystemParameters.PrimaryScreenWidth, backupStream);
                }
                catch (Exception ex)
                {
                    Logger.Log("SyncManager - Save Backup File Exception! Message: {0}", ELogLevel.Error, ex.Message);
                    // Local fingerprint and backup fields stay unchanged on failure, so the next
                    // Backup call tries again.
                    return ESaveBackupResult.FailedToSave;
                }
                finally
                {
                    backupStream.Close();
                }

                // The cache is forced to refresh so the check below sees what the server actually
                // stored.
                CSyncManager.Instance.UpdateCache(true);
                CSyncedGameInstance syncedGameInstance = CSyncManager.Instance.GetSyncedGameInstance(mSyncProfileID);
                // A successful call is not enough: the save counts only if the server now reports
                // this exact fingerprint.
                if (syncedGameInstance.LastBackupFingerprint != fingerprint)
                {
                    return ESaveBackupResult.FailedToSave;
                }

                // Local state is updated only after the server confirms, which lets the next
                // Backup call return IdenticalBackup.
                _currentFingerprint = fingerprint;
                SyncedGameInstance.LastBackupDate = DateTime.UtcNow;
                SyncedGameInstance.LastBackupFingerprint = fingerprint;
                SyncedGameInstance.LastBackupScreenWidth = (int)SystemParameters.PrimaryScreenWidth;
                SyncedGameInstance.LastBackupScreenHeight = (int)SystemParameters.PrimaryScreenHeight;

                return ESaveBackupResult.Saved;
            }
        }

        /// <summary>
        /// Hashes the file's text as decoded by StreamReader and re-encoded as UTF-8. The hash
        /// therefore depends on the text content rather than the raw bytes when the detected
        /// encoding differs.
        /// </summary>
        private CAddOnSettingsScan ScanFile(FileInfo file)
        {
            // Caculate the new fingerprint
            long fingerprint = 0;
            using (StreamReader reader = new StreamReader(file.FullName))
            {
                string data = reader.ReadToEnd();
                byte[] stringBytes = System.Text.Encoding.UTF8.GetBytes(data);
                fingerprint = MurmurHash2.GetHashCode(ref stringBytes, stringBytes.Length, 1);
            }

            // Update the cache
            return new CAddOnSettingsScan(file.GetRelativePath(RootFolder), fingerprint);
        }

        #endregion
    }
}
