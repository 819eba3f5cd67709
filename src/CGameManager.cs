namespace Dratavo.FenlaLia.Common
{
	using Dratavo.AddOns;
	using Dratavo.ClientService.Models;
	using Dratavo.FenlaLia.Common;
	using Dratavo.FenlaLia.Common.Utilities;
	using Dratavo.FenlaLia.Enumerations;
	using Dratavo.FenlaLia.Localization;
	using Microsoft.Win32;
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.IO;
	using System.Linq;

	/// <summary>
	/// Singleton that finds game installs and registers each as an instance in the shared instance
	/// database; raises property changes so a progress view can bind to the scan state.
	/// </summary>
	public class CGameManager: BaseSingleton<CGameManager>, INotifyPropertyChanged
	{
		//--------------------------------------
		// PROPERTIES
		//--------------------------------------
		#region Properties
		private CObservableGameInstanceList GamesInstances { get { return CGameInstanceDatabase.Instance.GamesInstances; } }
		#endregion

		//--------------------------------------
		// MANAGEMENT
		//--------------------------------------
		#region Folder Scan
		public event EventHandler DetectionComplete;

		private string _currentDrive;
		private string _currentFolder;
		private string _currentRootFolder;
		private int _currentProgress;
		private BackgroundWorker _detectionWorker;

		public string CurrentFolder
		{
			get { return _currentFolder; }
			set
			{
				_currentFolder = value;
				this.OnPropertyChanged("CurrentFolder");
			}
		}

		public string CurrentRootFolder
		{
			get { return _currentRootFolder; }
			set
			{
				_currentRootFolder = value;
				this.OnPropertyChanged("CurrentRootFolder");
			}
		}

		public int CurrentProgress
		{
			get { return _currentProgress; }
			set
			{
				_currentProgress = value;
				this.OnPropertyChanged("CurrentProgress");
			}
		}

		public string CurrentDrive
		{
			get { return _currentDrive; }
			set
			{
				_currentDrive = value;
				this.OnPropertyChanged("CurrentDrive");
			}
		}

		private BackgroundWorker DetectionWorker
		{
			get
			{
				// Created lazily and only once, so cancellation checks, IsBusy and the completed
				// handler all refer to the same worker.
				if (_detectionWorker == null) {
					_detectionWorker = new BackgroundWorker();
					_detectionWorker.WorkerSupportsCancellation = true;
					_detectionWorker.WorkerReportsProgress = true;
					_detectionWorker.DoWork += DetectionWorker_DoWork;
					_detectionWorker.RunWorkerCompleted += DetectionWorker_RunWorkerCompleted;
				}
				return _detectionWorker;
			}
		}

		/// <summary>
		/// Occurs when the background operation has completed, has been canceled, or has raised an exception.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void DetectionWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// Notify that we are done detecting
			if (this.DetectionComplete != null) {
				// Passes null event args, so handlers must not read them.
				this.DetectionComplete(this, null);
			}

			// Reset our properties
			this.CurrentFolder = null;
			// Cleared after DetectionComplete fires, so handlers still see the last folder, drive
			// and progress values.
			this.CurrentRootFolder = null;
			this.CurrentProgress = 0;
			this.CurrentDrive = null;
		}

		private void DetectionWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			// Do it
			DetectGames(true);

			// All the game instances might not be initialized (from adding a game while another is detecting)
			if (CGameInstanceDatabase.Instance.EnabledGamesInstances.Exists(p => p.IsInitialized == false)) {
				// Covers instances added by a manual add while this scan ran; they would otherwise
				// stay uninitialized.
				CGameInstanceDatabase.Instance.InitializeInstances();
				CGameInstanceDatabase.Instance.CheckForUpdates();
			}
		}
		#endregion

		#region Methods
		public void DetectGamesAsync()
		{
			// A second request while a scan runs is ignored rather than queued.
			if (DetectionWorker.IsBusy) {
				return;
			}
			DetectionWorker.RunWorkerAsync();
		}

		public void StopScan()
		{
			if (!DetectionWorker.IsBusy) {
				return;
			}
			// Only requests cancellation; the scan stops at its next CancellationPending check,
			// between folders or drives.
			DetectionWorker.CancelAsync();
		}

		/// <summary>
		/// Runs hints for every known game first, then the drive scan. The drive scan also runs
		/// when no instance exists yet, even if not comprehensive. Called synchronously,
		/// CancellationPending stays false, so the scan cannot be stopped.
		/// </summary>
		public void DetectGames(bool isComprehensive)
		{
			// Check for existing games
			foreach (CGame game in CGameDatabase.Instance.Games) {
				// Ensure we have detection hints
				if (game.GameDetectionHints == null) {
					continue;
				}

				// Find it
				foreach (CGameDetectionHint hint in game.GameDetectionHints) {
					processGameDetectionHint(game, hint);
				}
			}

			// Check for existing games from the search paths
			if (GamesInstances.Count == 0 || isComprehensive) {
				try {
					// A failing drive or folder aborts the rest of the drive scan but not the hint
					// results already added.
					discoverGamesFromSearch(isComprehensive);
				} catch (Exception ex) {
					Logger.Log("Failed to discover game from search! Details: {0}", ELogLevel.Error, ex.CompleteDetails());
				}
			}

			this.CurrentFolder = null;
			this.CurrentRootFolder = null;
			this.CurrentProgress = 0;
			this.CurrentDrive = null;
		}

		public CAddGameInstanceResult AddGameFromFilePath(string path)
		{
			EAddGameInstanceStatus status = EAddGameInstanceStatus.Success;
			CGameInstance instance = null;
			foreach (CGame game in CGameDatabase.Instance.Games) {
				status = CheckGamePath(game, path);
				// Duplicate and Missing depend only on the path, not on the game, so no later game
				// can do better. The loop stops with that status.
				if (status == EAddGameInstanceStatus.Duplicate || status == EAddGameInstanceStatus.Missing) {
					break;
				}

				if (status == EAddGameInstanceStatus.Incompatible) {
					// Keeps trying other games; if none fits, the returned status is Incompatible
					// with a null instance.
					continue;
				}

				instance = ProcessGamePath(game, path);
				// A moved install comes back as its existing instance, now pointed at the path.
				if (instance != null) {
					CGameInstanceDatabase.Instance.InitializeInstances();
					instance.CheckForUpdates();
					break;
				}
			}

			CAddGameInstanceResult result = new CAddGameInstanceResult();
			result.Instance = instance;
			result.Status = status;
			return result;
		}
		#endregion

		//--------------------------------------
		// SCANNING
		//--------------------------------------
		#region Game Registry Scan
		private void processGameDetectionHint(CGame game, CGameDetectionHint hint)
		{
			try {
				// Check the registry for the entry
				switch (hint.HintType) {
					case EHintType.Registry: {
							discoverGameFromRegistry(game, hint.HintPath, hint.HintKey);
							break;
						}
					case EHintType.FilePath: {
							discoverGameFromFilePath(game, hint.HintPath, hint.HintKey);
							break;
						}
				}
			} catch (Exception ex) {
				// A bad hint is logged and skipped, so one broken registry or path entry does not
				// stop the other hints.
				Logger.Log("Failed to process game detection hint! Path: {0}. Key: {1}. Exception: {2}", ELogLevel.Error, hint.HintPath, hint.HintKey, ex.Message);
			}
		}

		private void searchFolder(DirectoryInfo directory, int currentRecursionlevel, int maxRecursionLevel)
		{
			// Check for cancellation
			if (DetectionWorker.CancellationPending) {
				return;
			}

			// Update our recursion level
			currentRecursionlevel++;

			// Check if this is a system directory or "windows" folder
			FileAttributes attributes = directory.Attributes;
			// The name check is case-insensitive, so "Windows" and "WINDOWS" are also skipped.
			if (((attributes & FileAttributes.System) == FileAttributes.System) || (directory.Name.ToLowerInvariant() == "windows")) {
				return;
			}
			this.CurrentFolder = directory.Name;

			// Scan for game executables
			FileInfo[] wowPossibilities = null;
			foreach (CGame game in CGameDatabase.Instance.Games) {
				try {
					// Looks only at this folder; subfolders come from the recursion below.
					wowPossibilities = directory.GetFiles(game.ExecutableFilename, SearchOption.TopDirectoryOnly);
				} catch {
					// An unreadable folder ends the whole visit, including its subfolders and any
					// remaining games.
					return;
				}

				// Validate all the entries we find
				foreach (FileInfo possibleMatch in wowPossibilities) {
					string path = Path.Combine(possibleMatch.Directory.FullName, game.AddOnPath);
					// The folder is re-validated with the executable name as key, which means the
					// file must sit directly in that folder.
					ValidateGamePath(game, possibleMatch.Directory.FullName, game.ExecutableFilename);
				}
			}

			// Dig deeper if we are configured to do so
			if (currentRecursionlevel >= maxRecursionLevel) {
				return;
			}

			// Not guarded, so an access error here leaves this method and is caught by
			// DetectGames.
			DirectoryInfo[] recursionFolders = directory.GetDirectories();
			foreach (DirectoryInfo recursionFolder in recursionFolders) {
				searchFolder(recursionFolder, currentRecursionlevel, maxRecursionLevel);
			}
		}

		private void discoverGamesFromSearch(bool isComprehensive)
		{
			int maxRecusionLevel = 1;
			if (isComprehensive) {
				// Depth 1 checks only the top-level folders of each drive; the comprehensive scan
				// goes deeper.
				maxRecusionLevel = 5;
			}

			// get all the mounted hard drives to determine the overall count
			IEnumerable<DriveInfo> fixedDrives = (from p in DriveInfo.GetDrives() where p.DriveType == DriveType.Fixed select p);

			int currentDrive = 0;
			foreach (DriveInfo drive in fixedDrives) {
				// check for cancellation
				if (DetectionWorker.CancellationPending) {
					break;
				}

				// Update our current drive
				currentDrive++;
				// Re-enumerates the drive query each time, e.g. "Data (D:\) - 2 of 3".
				this.CurrentDrive = drive.VolumeLabel + " (" + drive.Name + ") - " + currentDrive + " of " + fixedDrives.Count();

				DirectoryInfo[] rootDrirectories = drive.RootDirectory.GetDirectories();

				double currentProgress = 0;
				double totalProgress = rootDrirectories.Length;
				foreach (DirectoryInfo folder in rootDrirectories) {
					// Update our status
					currentProgress++;
					this.CurrentRootFolder = folder.Name;
					// Progress is per drive and restarts at each drive: the 3rd of 12 root folders
					// gives (3/12)*100 = 25.
					this.CurrentProgress = (int)((currentProgress / totalProgress) * 100);

					// Scan
					searchFolder(folder, 0, maxRecusionLevel);
				}
			}

		}
		#endregion

		#region Individual Game Discovery
		/// <summary>
		/// Discover a game install from a filepath
		/// </summary>
		/// <param name="game">The game we are searching</param>
		/// <param name="hintPath">The filepath we are searching for</param>
		/// <param name="hintKey">The (optional) key we are searching for</param>
		private void discoverGameFromFilePath(CGame game, string hintPath, string hintKey)
		{
			// Find the paths we will be looking for hints in
			if (hintPath.Contains("%")) {
				// Substitute in environment variables
				string[] pathTokens = hintPath.Split(new char[] { '\\' });
				for (int i = 0; i < pathTokens.Length; i++) {
					if (pathTokens[i].StartsWith("%")) {
						// Strip out the characters that we do not need
						string varName = pathTokens[i].Replace("%", string.Empty);
						// Each segment starting with "%" is replaced whole by its variable value,
						// e.g. "%APPDATA%\Game" becomes the AppData path plus "\Game". Text after
						// a closing "%" in the same segment is kept, and an unset variable yields
						// null, which Join treats as an empty segment.
						pathTokens[i] = Environment.GetEnvironmentVariable(varName);
					}
				}

				// Get the new hintpath
				ValidateGamePath(game, string.Join(Path.DirectorySeparatorChar.ToString(), pathTokens), hintKey);
			} else {
				ValidateGamePath(game, hintPath, hintKey);
			}
		}

		/// <summary>
		/// Confirms a given registry or path hint
		/// </summary>
		/// <param name="game">The game we are validating</param>
		/// <param name="path">The path to validate</param>
		/// <param name="key">The key that the game exectuable should be located within</param>
		private void ValidateGamePath(CGame game, string path, string key)
		{
			DirectoryInfo wowFolder = new DirectoryInfo(path);
			if (!wowFolder.Exists) {
				return;
			}

			string fileName = key;
			// With no key given, the game's own executable name is the file that must exist.
			if (string.IsNullOrEmpty(fileName)) {
				fileName = game.ExecutableFilename;
			}
			FileInfo wowFile = new FileInfo(Path.Combine(wowFolder.FullName, fileName));
			if (!wowFile.Exists) {
				return;
			}

			ProcessGamePath(game, wowFolder.FullName);
		}

		/// <summary>
		/// Discover a game install from a registry key/path
		/// </summary>
		/// <param name="game">The game we are searching</param>
		/// <param name="registryPath">The registry paths we are searching in</param>
		/// <param name="registryKey">The registry key we are searching for</param>
		private void discoverGameFromRegistry(CGame game, string registryPath, string registryKey)
		{
			// Find the registry entry
			string foundPath = Registry.GetValue(registryPath, registryKey, null) as string;
			if (foundPath == null) {
				return;
			}

			if (Directory.Exists(foundPath)) {
				ProcessGamePath(game, foundPath);
				return;
			}

			// The value may name either the install folder or a file inside it; for a file, its
			// folder is used.
			FileInfo foundExe = new FileInfo(foundPath);
			if (foundExe.Exists) {
				ProcessGamePath(game, foundExe.Directory.FullName);
			}
		}
		#endregion

		#region Game Path Processing
		private EAddGameInstanceStatus CheckGamePath(CGame game, string path)
		{
			// Normalized first, so the duplicate check compares with the same form stored in
			// InstallPath.
			path = CUtility.GetNormalizedPath(path);
			if (!Directory.Exists(path)) {
				return EAddGameInstanceStatus.Missing;
			}

			if (!game.IsValidGamePath(path)) {
				return EAddGameInstanceStatus.Incompatible;
			}

			// Only compares paths; an instance that would be matched by its meta file GUID is not
			// reported as a duplicate here.
			if (this.GetExistingInstallFromPath(path) != null) {
				return EAddGameInstanceStatus.Duplicate;
			}

			return EAddGameInstanceStatus.Success;
		}

		private CGameInstance ProcessGamePath(CGame game, string path)
		{
			// Was this even valid?
			if (game == null) {
				return null;
			}

			// Validate the folder
			if (!Directory.Exists(path)) {
				return null;
			}

			// Are we applicable to this folder?
			if (!game.IsValidGamePath(path)) {
				return null;
			}

			// normalize the path
			path = CUtility.GetNormalizedPath(path);

			// check for an existing GUID file
			string guid = null;
			// Match by path first, then by the GUID in the install folder's meta file, so a moved
			// install keeps its instance.
			CGameInstance existingInstance = this.FindExistingInstall(path, out guid);

			// add the new instance
			if (existingInstance == null) {
				int instanceCount = (from p in GamesInstances where (p.GameTypeId == game.ID) select p).Count();

				string instanceName = null;
				if (instanceCount == 0) {
					instanceName = game.Name;
				} else {
					// The second install of a game is named "<Name> 2", the third "<Name> 3",
					// based on how many it already has.
					instanceName = game.Name + " " + (instanceCount + 1);
				}

				return AddGameInstance(game.ID, instanceName, path, guid);
			}

			// There might already be an instance, in which case we want to update if it was "missing"
			existingInstance.InstallPath = path;
			if (existingInstance.AddOnPath.Exists) {
				existingInstance.IsValid = true;
			}

			return existingInstance;
		}

		public static string GetMetaFilePath(string installPath)
		{
			return Path.Combine(installPath, ".fenlalia");
		}
		#endregion

		#region Instance Management
		private CGameInstance GetExistingInstallFromPath(string normalizedPath)
		{
			// Case-insensitive compare. Both sides should be normalized, or equal folders can fail
			// to match.
			return GamesInstances.FirstOrDefault(p => p.InstallPath.ToLowerInvariant() == normalizedPath.ToLowerInvariant());
		}

		private CGameInstance FindExistingInstall(string normalizedPath, out string guid)
		{
			CGameInstance existingInstall = null;
			guid = null;

			// If the path is valid, just use it
			existingInstall = GetExistingInstallFromPath(normalizedPath);
			if (existingInstall != null) {
				return existingInstall;
			}

			// Check for a meta file
			string localGuid = GetExistingGuid(normalizedPath);
			if (localGuid == null) {
				return null;
			}
			guid = localGuid;

			// Point it to the correct location...
			return GamesInstances.FirstOrDefault(p => p.Guid == localGuid && !p.IsValid);
		}

		public static string GetExistingGuid(string normalizedPath)
		{
			string guid = null;
			try {
				// Check for our meta file
				string metaFilePath = GetMetaFilePath(normalizedPath);
				FileInfo metaFile = new FileInfo(metaFilePath);
				if (!metaFile.Exists) {
					return null;
				}

				// Read the file for our guid
				using (StreamReader tr = new StreamReader(metaFilePath)) {
					// The whole file content is the GUID, with no trimming, so trailing whitespace
					// or newlines become part of it.
					guid = tr.ReadToEnd();
				}
			} catch (Exception ex) {
				// A read error is logged and returns null, and the install is then treated as new.
				Logger.Log("Failed to find existing install from GUID! Details: {0}", ELogLevel.Error, ex.CompleteDetails());
			}

			return guid;
		}

		private CGameInstance AddGameInstance(int gameTypeId, string instanceName, string installPath, string instanceGuid)
		{
			// Ids are max+1, not count+1, so ids of removed instances are not reused while a
			// higher one exists.
			int maxId = ((GamesInstances.Count == 0) ? 0 : (from p in GamesInstances select p.Id).Max());

			CGameInstance newInstance = new CGameInstance(maxId + 1, gameTypeId, instanceName, installPath, instanceGuid);
			this.GamesInstances.AddSafely(newInstance);
			CGameInstanceDatabase.Instance.RaisePropertyNotification("EnabledGamesInstances");
			return newInstance;
		}

		public void DeleteMetaFile(string installPath)
		{
			try {
				string filePath = GetMetaFilePath(installPath);
				if (File.Exists(filePath)) {
					File.Delete(filePath);
				}
			} catch {
			}
		}
		#endregion
	}
}
