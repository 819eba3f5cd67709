/*
 * Computes content fingerprints for each add-on folder under the game instance's add-on path and
 * keeps GameInstance.CachedScans in step with the disk. ScanAddons prunes the cache, then for
 * every subfolder reuses a cached result unless ScanIsExpired finds a change in times, entry count
 * or the hash of entry write times, in which case ScanFolder rescans it. ScanFolder gathers files
 * through GetMatchingFiles, which starts from the game's regexes and follows include directives
 * recursively via ProcessIncludeFile. It then hashes each file with whitespace removed and folds
 * the sorted hashes into one MurmurHash2 value. The second class decides which dependencies count
 * as hard ones and counts how many installed add-ons rely on one.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System;
using Dratavo.AddOns;
using Dratavo.FenlaLia.Enumerations;
using Dratavo.MurmurHash;
using Dratavo.FenlaLia.Common;

namespace Dratavo.FenlaLia.Common
{
    /// <summary>
    /// Holds no state beyond the game instance; every cached result read or written lives in
    /// GameInstance.CachedScans.
    /// </summary>
    public class CFingerprintManager
    {
        /// <summary>
        /// Seed for every MurmurHash2 call here; changing it alters every computed Fingerprint and
        /// FileDateHash, so all cached scans would stop matching and be rescanned.
        /// </summary>
        public const int SEED = 1;

        private CGameInstance GameInstance { get; set; }
        /// <summary>
        /// Read through GameInstance on each access, so it follows whatever game the instance
        /// currently holds.
        /// </summary>
        private CGame Game { get { return GameInstance.Game; } }

        public CFingerprintManager(CGameInstance pGameInstance)
        {
            GameInstance = pGameInstance;
        }

        public void ScanAddons(BackgroundWorker pWorker)
        {
            // With no add-on folder nothing is scanned and the cache is not even pruned.
            if (!GameInstance.AddOnPath.Exists)
            {
                //the addons folder doesn't exist yet
                return;
            }

            var directoryInfos = GameInstance.AddOnPath.GetDirectories();
            int scanCount = 0;

            double progress = 0D;
            CScanResult scanResult = null;

            // Drops null entries, Ignored and Error1 results and entries whose folder is gone;
            // then, if fewer than five successes remain, every non-success entry goes too, e.g. 3
            // Success plus 2 Error5 leaves only the 3.
            try
            {
                // Clean up stale cached scans
                GameInstance.CachedScans.RemoveAll(p => p == null || p.Status == EScanResultStatus.Ignored || p.Status == EScanResultStatus.Error1 || !Directory.Exists(Path.Combine(GameInstance.AddOnPath.FullName, p.Foldername)));

                // Clean up failed scans
                if (GameInstance.CachedScans.Count(p => p.Status == EScanResultStatus.Success) < 5)
                {
                    GameInstance.CachedScans.RemoveAll(p => p.Status != EScanResultStatus.Success);
                }
            }
            catch (Exception e)
            {
                // Emptying the cache forces every folder below to be rescanned instead of working
                // from a half-pruned list.
                GameInstance.CachedScans.Clear();
                Logger.Log("Scanning Exception! Unable to remove stale cached scans. Message: {0}. Stack: {1}", ELogLevel.Error, e.Message, e.StackTrace);
            }
            //progress bar stuff
            foreach (var folder in directoryInfos)
            {
                scanCount++;
                // Fraction of folders visited including the current one: the 3rd of 4 folders
                // reports 75 after truncation to a whole percentage.
                progress = (double)scanCount / directoryInfos.Length;
                pWorker.ReportProgress((int)(progress * 100D));

                // Look for cached scan matching folder name. If we find one, verify it.

                scanResult = GameInstance.CachedScans.FirstOrDefault(p => p.Foldername.ToLowerInvariant() == folder.Name.ToLowerInvariant());
                // The lookup above compares folder names case-insensitively; a missing or expired
                // entry marks the folder for rescanning, and an expired one is removed first so
                // the list does not hold two entries for one folder.
                bool isScanInvalid = false;

                if (scanResult == null)
                {
                    isScanInvalid = true;
                }
                else
                {
                    if (ScanIsExpired(scanResult, folder))
                    {
                        GameInstance.CachedScans.Remove(scanResult);
                        isScanInvalid = true;
                    }
                }

                if (isScanInvalid)
                {
                    // Failed scans are cached too, with their error status; the pruning at the
                    // start of the next run decides which of them survive.
                    scanResult = ScanFolder(folder);
                    if (scanResult != null)
                    {
                        GameInstance.CachedScans.Add(scanResult);
                    }
                }
            }
        }

        /// <summary>
        /// Hashes the entries' last-write ticks joined by commas, e.g. ticks 100 and 250 give the
        /// ASCII text "100,250"; the order is that of the array passed in, so a different listing
        /// order gives a different hash. Returns 0 for an empty array and on any exception.
        /// </summary>
        private long GetFileDateHash(FileSystemInfo[] infos)
        {
            try
            {
                if (infos.Length == 0)
                {
                    return 0;
                }
                IEnumerable<string> tickStrings = infos.Select(n => n.LastWriteTimeUtc.Ticks.ToString());
                var fileTimeBytes = Encoding.ASCII.GetBytes(string.Join(",", tickStrings.ToArray()));

                return MurmurHash2.GetHashCode(ref fileTimeBytes, fileTimeBytes.Length, SEED);
            }
            catch (Exception e)
            {
                Logger.Log("CFingerprintManager GetFileDateHash Exception! Details: {0}", ELogLevel.Error, e.CompleteDetails());
                return 0;
            }
        }

        /// <summary>
        /// A folder counts as changed when its own times are newer than the scan, its last write
        /// differs from the stored one, the game changed after the scan, it is empty, its entry
        /// count or entry-date hash differs, or any direct entry was created or written after the
        /// scan. Only direct entries are listed, not nested ones.
        /// </summary>
        public bool ScanIsExpired(CScanResult scanResult, DirectoryInfo directoryInfo)
        {
            FileSystemInfo[] infos;

            try
            {
                infos = directoryInfo.GetFileSystemInfos();
            }
            catch (Exception e)
            {
                Logger.Log("CFingerprintManager ScanIsExpired Exception! Details: {0}", ELogLevel.Error, e.CompleteDetails());
                // If the folder cannot be listed, the cached result is treated as still valid.
                return false;
            }

            if (directoryInfo.CreationTimeUtc > scanResult.Timestamp ||
                directoryInfo.LastWriteTimeUtc > scanResult.Timestamp ||
                directoryInfo.LastWriteTimeUtc != scanResult.LastWriteTimeUtc ||
                Game.DateModified > scanResult.Timestamp ||
                infos.Length == 0 || //ignored
                infos.Length != scanResult.FileCount ||
                GetFileDateHash(infos) != scanResult.FileDateHash)
            {
                return true;
            }

            foreach (FileSystemInfo info in infos)
            {
                if (info.LastWriteTimeUtc > scanResult.Timestamp ||
                    info.CreationTimeUtc > scanResult.Timestamp)
                {
                    return true;
                }
            }

            return false;
        }

        public CScanResult ScanFolder(DirectoryInfo pFolder)
        {
            // Every path returns this object with a status set, so the caller always gets
            // something it can cache.
            CScanResult scanResult = new CScanResult(pFolder);

            if (!pFolder.Exists)
            {
                scanResult.Status = EScanResultStatus.IgnoredNoSize;
                return scanResult;
            }

            #region Check File Count/Date hash

            FileSystemInfo[] infos;
            try
            {
                infos = pFolder.GetFileSystemInfos();
                // Count and date hash are stored before fingerprinting, so later ScanIsExpired
                // calls compare against this same top-level listing.
                scanResult.FileCount = infos.Length;
                scanResult.FileDateHash = GetFileDateHash(infos);
            }
            catch (SecurityException e)
            {
                // Permission failures map to Error1, a vanished folder to IgnoredNoSize and
                // anything else to Error8; the same mapping repeats for the later steps.
                Logger.Log("CFingerprintManager - Scan Folder Security Exception: {0}", ELogLevel.Error, e.CompleteDetails());
                scanResult.Status = EScanResultStatus.Error1;
                return scanResult;
            }
            catch (UnauthorizedAccessException uae)
            {
                Logger.Log("CFingerprintManager - Scan Folder Unauthorized Access Exception: {0}", ELogLevel.Error, uae.CompleteDetails());
                scanResult.Status = EScanResultStatus.Error1;
                return scanResult;
            }
            catch (DirectoryNotFoundException dnfe)
            {
                Logger.Log("CFingerprintManager - Directory Not Found Exception: {0}", ELogLevel.Error, dnfe.CompleteDetails());
                scanResult.Status = EScanResultStatus.IgnoredNoSize;
                return scanResult;
            }
            catch (Exception e)
            {
                Logger.Log("CFingerprintManager - GetFileSystemInfos Unknown Exception: {0}", ELogLevel.Error, e.CompleteDetails());
                scanResult.Status = EScanResultStatus.Error8;
                return scanResult;
            }

            #endregion

            #region Get Matching File List

            List<string> matchingList = null;

            try
            {
                matchingList = GetMatchingFiles(pFolder);
            }
            catch (SecurityException e)
            {
                Logger.Log("CFingerprintManager - Scan Folder Security Exception: {0}", ELogLevel.Error, e.CompleteDetails());
                scanResult.Status = EScanResultStatus.Error1;
                return scanResult;
            }
            catch (UnauthorizedAccessException uae)
            {
                Logger.Log("CFingerprintManager - Scan Folder Unauthorized Access Exception: {0}", ELogLevel.Error, uae.CompleteDetails());
                scanResult.Status = EScanResultStatus.Error1;
                return scanResult;
            }
            catch (DirectoryNotFoundException dnfe)
            {
                Logger.Log("CFingerprintManager - Directory Not Found Exception: {0}", ELogLevel.Error, dnfe.CompleteDetails());
                scanResult.Status = EScanResultStatus.IgnoredNoSize;
                return scanResult;
            }
            catch (Exception e)
            {
                Logger.Log("CFingerprintManager - GetMatchingFiles Unknown Exception: {0}", ELogLevel.Error, e.CompleteDetails());
                scanResult.Status = EScanResultStatus.Error8;
                return scanResult;
            }

            //check to make sure we have some files now
            if (matchingList == null || matchingList.Count == 0)
            {
                // A folder with no matching files is recorded as Error5 and gets no fingerprint.
                scanResult.Status = EScanResultStatus.Error5;
                return scanResult;
            }

            //this sorts scans by file ascending
            matchingList.Sort();

            #endregion

            #region Get Final Fingerprint

            // One hash per file; sorting them below makes the final fingerprint independent of the
            // order in which files were found.
            List<long> hashes = new List<long>();

            long fileFingerprint;

            foreach (string fileName in matchingList)
            {
                // Any file that fails to read ends the whole scan with an error status; no partial
                // fingerprint is produced.
                fileFingerprint = 0;

                try
                {
                    fileFingerprint = GetFileFingerprint(fileName);
                }
                catch (SecurityException e)
                {
                    Logger.Log("CFingerprintManager - Get File Fingerprint Security Exception: {0}", ELogLevel.Error, e.CompleteDetails());
                    scanResult.Status = EScanResultStatus.Error1;
                    return scanResult;
                }
                catch (UnauthorizedAccessException uae)
                {
                    Logger.Log("CFingerprintManager - Get File Fingerprint Unauthorized Access Exception: {0}", ELogLevel.Error, uae.CompleteDetails());
                    scanResult.Status = EScanResultStatus.Error1;
                    return scanResult;
                }
                catch (Exception e)
                {
                    Logger.Log("CFingerprintManager - Get File Fingerprint Exception: {0}", ELogLevel.Error, e.CompleteDetails());
                    scanResult.Status = EScanResultStatus.Error8;
                    return scanResult;
                }

                hashes.Add(fileFingerprint);
            }

            hashes.Sort();

            // The sorted per-file hashes are kept alongside the combined value.
            scanResult.IndividualFingerprints = hashes;

            // Hashes are concatenated as decimal text with no separator, e.g. sorted hashes -5 and
            // 12 give "-512", and that ASCII text is hashed again for the folder's fingerprint.
            string finalHashStr = String.Empty;
            foreach (long hash in hashes)
            {
                finalHashStr += hash.ToString();
            }

            byte[] finalHashBytes = Encoding.ASCII.GetBytes(finalHashStr);
            scanResult.Fingerprint = MurmurHash2.GetHashCode(ref finalHashBytes, finalHashBytes.Length, SEED);
            scanResult.Status = EScanResultStatus.Success;

            #endregion

            return scanResult;
        }

        /// <summary>
        /// Adds the file's lowercase full path once, then, if a parsing rule exists for its
        /// extension, strips comments, reads each include match's first group as a path relative to
        /// this file's folder and recurses. The Contains check stops include cycles, since a file
        /// already listed returns at once; a file listed earlier by ExtraIncludeRegex is therefore
        /// not parsed here. A path that Path.Combine rejects ends processing of the remaining
        /// matches in this file.
        /// </summary>
        private void ProcessIncludeFile(ref List<string> matchingFileList, FileInfo pIncludeFile)
        {
            //if the file does not exist then simply return
            if (!pIncludeFile.Exists)
            {
                return;
            }

            //if the file has already been indexed then break
            if (matchingFileList.Contains(pIncludeFile.FullName.ToLowerInvariant()))
            {
                return;
            }

            //add the file to the index
            matchingFileList.Add(pIncludeFile.FullName.ToLowerInvariant());

            //if there is nothing to do then simply return
            if (Game.FileParsingRules.Count == 0)
            {
                // The file itself stays listed; only include-following is skipped.
                return;
            }

            string fileText = null;
            using (StreamReader reader = new StreamReader(pIncludeFile.FullName))
            {
                //load the file into a string
                fileText = reader.ReadToEnd();
                reader.Close();
            }

            // Extension carries its leading dot and is lowercased here, so a rule's FileExtension
            // must be in that same form to match.
            CFileParsingRule fileRule = Game.FileParsingRules.FirstOrDefault(p => p.FileExtension == pIncludeFile.Extension.ToLowerInvariant());
            //find the parsing rule if it exists
            if (fileRule == null)
            {
                //if there is no file rule then there is nothing to do, simply return
                return;
            }

            //if the file rule has a comment strip regex the run it on the text
            if (fileRule.CommentStripRegex != null)
            {
                // Comments go before include matching so that commented-out includes are not
                // followed.
                fileText = fileRule.CommentStripRegex.Replace(fileText, string.Empty);
            }

            MatchCollection matchCollection = fileRule.InclusionRegex.Matches(fileText);

            string includeFilePath;
            foreach (Match match in matchCollection)
            {
                //for each match:

                //grab the include path
                includeFilePath = null;
                try
                {
                    includeFilePath = Path.Combine(pIncludeFile.DirectoryName, match.Groups[1].Value);
                }
                catch (Exception exception)
                {
                    Logger.Log("CFingerprintManager - Invalid include file: {0}. Exception: {1}.", ELogLevel.Error, match.Groups[1].Value, exception.CompleteDetails());
                    return;
                }

                ProcessIncludeFile(ref matchingFileList, new FileInfo(includeFilePath));
            }
        }

        /// <summary>
        /// Builds the list of lowercase full paths to fingerprint; each file at any depth under the
        /// folder is tested against the game's regexes by its path relative to the add-on root,
        /// e.g. root\Foo\Foo.x is tested as Foo\Foo.x.
        /// </summary>
        private List<string> GetMatchingFiles(DirectoryInfo pFolder)
        {
            //create a list to hold the matching files
            List<string> matchingFileList = new List<string>();

            //create a list to hold all files which match the initial regex
            List<FileInfo> initialMatches = new List<FileInfo>();

            //precalculate the root path and files in it
            string rootPath = GameInstance.AddOnPath.FullName + Path.DirectorySeparatorChar;

            // AllDirectories walks every subfolder, unlike the top-level listing used by the
            // expiry check.
            FileInfo[] files = pFolder.GetFiles("*.*", SearchOption.AllDirectories);

            string testString;

            foreach (FileInfo file in files)
            {
                testString = file.FullName.Replace(rootPath, "");

                //does it match the initial regexes
                if (Game.InitialInclusionRegex.Match(testString).Success)
                {
                    initialMatches.Add(file);
                }

                // Files matching ExtraIncludeRegex are listed as they are, without include
                // parsing; initial matches are parsed only after this loop, so these are already
                // present by then.
                if (Game.ExtraIncludeRegex != null && Game.ExtraIncludeRegex.Match(testString).Success)
                {
                    matchingFileList.Add(file.FullName.ToLowerInvariant());
                }
            }

            //looping through each initial matched file
            foreach (FileInfo includeFile in initialMatches)
            {
                ProcessIncludeFile(ref matchingFileList, includeFile);
            }

            //the folders we should exclude
            string pathToCheck;
            // Each excluded path is resolved against the add-on root, lowercased with forward
            // slashes turned into backslashes, and removed only where it equals a listed file path
            // exactly; Remove drops one occurrence.
            foreach (string excludedFolder in Game.ExcludedPaths)
            {
                pathToCheck = Path.Combine(GameInstance.AddOnPath.FullName.ToLowerInvariant(), excludedFolder.ToLowerInvariant().Replace("/", "\\"));
                matchingFileList.Remove(pathToCheck);
            }

            return matchingFileList;
        }

        /// <summary>
        /// Reads the whole file, drops line feed, carriage return, space and tab bytes, and hashes
        /// only the kept prefix, e.g. "a b\r\n" keeps "ab" and hashes 2 bytes, so files differing
        /// only in such whitespace get the same fingerprint.
        /// </summary>
        private static long GetFileFingerprint(string pFullFilePath)
        {
            byte[] fileBuffer;
            using (FileStream fileStream = new FileStream(pFullFilePath, FileMode.Open, FileAccess.Read))
            {
                //load the file into a fileBuffer
                int length = (int)fileStream.Length;  // get file length
                fileBuffer = new byte[length];            // create fileBuffer
                int count;                            // actual number of bytes read
                int sum = 0;                          // total number of bytes read

                // read until Read method returns 0 (end of the stream has been reached)
                while ((count = fileStream.Read(fileBuffer, sum, length - sum)) > 0)
                {
                    // Read may return fewer bytes than asked, so the loop keeps filling from the
                    // running offset until it returns 0.
                    sum += count;                           // sum is a buffer offset for next reading
                }

                fileStream.Close();
            }

            //filter out whitespace chars (10,13,32,9)
            byte[] filteredFile = new byte[fileBuffer.Length];
            int destIndex = 0;
            int index = 0;
            foreach (byte myByte in fileBuffer)
            {
                if (myByte == 10 || myByte == 13 || myByte == 32 || myByte == 9)
                {
                    //this byte is a whitespace char so continue
                    index++;
                    continue;
                }

                Buffer.BlockCopy(fileBuffer, index, filteredFile, destIndex, 1);
                index++;
                destIndex++;
            }

            // destIndex is the count of kept bytes, so the unused tail of filteredFile stays out
            // of the hash.
            return MurmurHash2.GetHashCode(ref filteredFile, destIndex, SEED);
        }
    }

    public static class CAddOnFileDependencyExtension
    {
        /// <summary>
        /// Needs an extension to determine if it's "acceptable".
        /// An acceptable dependency is one which isn't different generations.
        /// For example, an optional dependency of generation=3 means it doesn't need to be different generations because it doesn't say 1.
        /// </summary>
        public static bool IsAcceptable(this CAddOnFileDependency dependency, CAddOnFile depdendencyParent)
        {
            // For an alternate parent file, RequiredDependencyIfNotClassicOnly also counts as
            // hard; otherwise only RequiredDependency does.
            if (depdendencyParent.IsAlternate)
            {
                return (dependency.Type == EDependencyType.RequiredDependencyIfNotClassicOnly || dependency.Type == EDependencyType.RequiredDependency); //need to be different generations so don't return true for OptionalTocDependancy
            }
            else
            {
                return dependency.Type == EDependencyType.RequiredDependency;
            }
        }

        /// <summary>
        /// Determines how many addons have the specified dependency as a hard dependency.
        /// </summary>
        public static int GetRefCount(this CAddOnFileDependency dependency, CObservableAddOnList addons)
        {
            // Each add-on is counted at most once even if it lists the same id several times; an
            // add-on whose Dependencies is null counts as not depending on it.
            return addons.Count(p => p.InstalledFile.Dependencies != null && p.InstalledFile.Dependencies.Count(q => q.AddOnId == dependency.AddOnId && q.IsAcceptable(p.InstalledFile)) > 0);
        }
    }
}
