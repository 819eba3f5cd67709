/*
 * Runs one add-on install as a chain of steps: get a download token, download the package, unzip
 * it, back up and replace the add-on's files, then finish. BeginInstall starts the chain on a new
 * thread. After the asynchronous download starts, that thread polls until the state leaves
 * StartingDownload and Downloading, and the web client's completion event drives the unzip and
 * copy steps. Every step and callback returns early once IsActive is false, which is how
 * CancelDownload and Shutdown stop the chain. Property setters mirror progress, status and state
 * into InstalledAddOn, and DoFinish deletes the temporary files before calling OnCompletion.
 */
using Dratavo;
using Dratavo.AddOns;
using Dratavo.FenlaLia.Common.ClientService;
using Dratavo.FenlaLia.Common.Utilities;
using Dratavo.FenlaLia.Enumerations;
using Dratavo.Net;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading;

namespace Dratavo.FenlaLia.Common {
	public class CInstallTask : IDownloadTask, INotifyPropertyChanged, IDisposable {

		#region Member Variables

		/// <summary>
		/// Temporary zip path, extraction folder and backup folder; each stays null until its step
		/// runs, and cleanup skips the null ones.
		/// </summary>
		private string _zippedFilename;
		private string _unzippedFolder;
		private string _backupFolder;
		/// <summary>
		/// Created in DoDownload and shared by the polling loop, the cancel paths and the
		/// completion handler, which disposes it.
		/// </summary>
		private WebClientWithTimeout _webClient;

		/// <summary>
		/// Time the download started or the latest progress report arrived; the polling loop
		/// cancels the download once this is 30 seconds old.
		/// </summary>
		private DateTime _downloadTimestamp;
		/// <summary>
		/// Stays empty until the first progress report fills it, which is how the handler knows to
		/// set it only once.
		/// </summary>
		private string _fileSize = string.Empty;
		private int _progress;
		private string _statusMessage;
		private EInstallState _state;
		private string _statusText;
		private CInstalledAddOn _installedAddOn;
		private CAddOnFile _installFile;
		#endregion

		#region Events


		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string name) {
			PropertyChangedEventHandler handler = this.PropertyChanged;
			if (handler != null) {
				handler(this, new PropertyChangedEventArgs(name));
			}
		}
		#endregion

		#region IDownloadTask Members

		public int ID { get; set; }

		public string KindIconPath {
			get {
				return "/ClientIcons/AddOnIcon.png";
			}
		}

		public string Name {
			get {
				return this.InstalledAddOn.Name;
			}
		}

		public string Description {
			get {
				return this.InstallFile.FileName;
			}
		}

		public DateTime DownloadDate { get; set; }

		public string Empty {
			get {
				return string.Empty;
			}
		}

		public string FileSize {
			get {
				return _fileSize;
			}
			set {
				if (_fileSize != value) {
					_fileSize = value;

					OnPropertyChanged("FileSize");
				}
			}
		}

		public int Progress {
			get {
				return _progress;
			}
			set {
				if (_progress != value) {
					_progress = value;

					this.InstalledAddOn.DownloadProgress = value;

					OnPropertyChanged("Progress");
				}
			}
		}

		public CInstalledAddOn InstalledAddOn {
			get {
				return _installedAddOn;
			}
			set {
				_installedAddOn = value;
			}
		}

		public int GameInstanceId { get; set; }

		public CAddOnFile InstallFile {
			get {
				return _installFile;
			}
			set {
				_installFile = value;
			}
		}

		public bool IsActive { get; set; }

		/// <summary>
		/// Unzipping, Finished and Failed are excluded.
		/// </summary>
		public bool IsCancellable {
			get {
				return this.State == EInstallState.Downloading ||
				this.State == EInstallState.StartingDownload ||
				this.State == EInstallState.Pending;
			}
		}

		public EInstallState State {
			get {
				return _state;
			}
			set {
				if (_state != value) {
					_state = value;

					this.InstalledAddOn.InstallState = value;
					OnPropertyChanged("State");
					OnPropertyChanged("IsCancellable");
				}
			}
		}

		/// <summary>
		/// Sort key that puts active work first: Downloading, Unzipping and StartingDownload give
		/// 1, Pending gives 2, and Finished, Failed or any other state gives 3.
		/// </summary>
		public long StatusSort {
			get {
				if (this.State == EInstallState.Downloading || 
					this.State == EInstallState.Unzipping ||
					this.State == EInstallState.StartingDownload)
					return 1;
				else if (this.State == EInstallState.Pending)
					return 2;
				else
					return 3;
			}
		}

		public string StatusText {
			get {
				return _statusText;
			}
			set {
				if (_statusText != value) {
					this.InstalledAddOn.DownloadStatus = value;
					_statusText = value;

					OnPropertyChanged("StatusText");
				}
			}
		}

		public string StatusMessage {
			get {
				return _statusMessage;
			}
			set {
				if (_statusMessage != value) {
					this.InstalledAddOn.DownloadStatusMessage = value;
					_statusMessage = value;

					OnPropertyChanged("StatusMessage");
				}
			}
		}

		public string SecureDownloadURL { get; set; }

		public InstallCompleteDelegate OnCompletion { get; set; }

		#endregion

		public CInstallTask(int instanceId, CInstalledAddOn installedAddon, CAddOnFile file) {
			this.ID = CUtility.UniqueNumber;
			// Assigned before the setters below, because Progress, StatusText and State write
			// through to the add-on and would throw if it were null.
			this.InstalledAddOn = installedAddon;
			this.DownloadDate = DateTime.UtcNow;
			this.IsActive = true;
			this.Progress = 0;
			this.StatusText = "Waiting to Download...";
			this.GameInstanceId = instanceId;
			this.InstallFile = file;
			this.State = EInstallState.Pending;
		}

		public void Dispose() {
			if (_webClient != null) {
				try { _webClient.Dispose(); } catch { }
				_webClient = null;
			}
		}

		public void CancelDownload() {
			// Cleared first so that any running step and any later web client callback return
			// without continuing the chain.
			this.IsActive = false;
			try {
				this.InstalledAddOn.InstallState = EInstallState.NotInstalled;

				if (_webClient != null && _webClient.IsBusy)
					_webClient.CancelAsync();

				this.StatusText = "Download Cancelled";
				this.State = EInstallState.Finished;
				// The State setter has just copied Finished into the add-on, so the add-on is
				// reset again.
				this.InstalledAddOn.InstallState = EInstallState.NotInstalled;	
				this.DoFinish(false);
				// DoFinish(false) sees Finished, which is not NotInstalled, so it may uninstall an
				// invalid add-on and then sets State to Failed; these lines put the task back to
				// Finished.
				this.StatusText = "Download Cancelled";
				this.State = EInstallState.Finished;
				this.InstalledAddOn.InstallState = EInstallState.NotInstalled;
			}
			catch (Exception ex) {
				Logger.Log("Unable to cancel download! Details: {0}", ELogLevel.Error, ex.CompleteDetails());
			}
		}

		/// <summary>
		/// Marks the task Failed and stops it. A busy client is only told to cancel, and its
		/// completion callback returns early because IsActive is false, so DoFinish runs here only
		/// when no download is in progress.
		/// </summary>
		public void Shutdown() {
			IsActive = false;
			State = EInstallState.Failed;

			if (_webClient != null && _webClient.IsBusy)
				_webClient.CancelAsync();
			else
				DoFinish(false);
		}

		public void BeginInstall() {
			State = EInstallState.StartingDownload;
			StatusText = "Getting Download Token...";

			// Uses a dedicated thread because the token call and the download wait both block, so
			// none of the chain runs on the caller's thread.
			Thread thread = new Thread(DoDownloadToken) { Name = "DownloadTokenThread" };
			thread.Start();
		}

		#region Downloading

		private void OnDownloadTokenComplete(bool successful, string ipAddress, DateTime date) {
			if (successful) {
				// The secure URL combines the file's download URL, the add-on Id, and the token's
				// IP address and timestamp. This runs inside DoDownloadToken's try block, so an
				// exception here, or one from DoDownload before its own try, is handled as a token
				// failure.
				this.SecureDownloadURL = CServiceProxy.Instance.GetSecureDownloadUrl(this.InstallFile.DownloadURL, this.InstalledAddOn.Id, ipAddress, date);

				DoDownload();
			}
			else {
				this.StatusMessage = "FenlaLia v4 was unable to donwnload the security token required to update this addon. This can occur if the network connection is lost..";
				this.StatusText = "Token Retrieval Failed";
				this.DoFinish(false);
			}
		}

		private void OnDownloadComplete(bool successful) {
			if (!IsActive)
				return;
			if (successful) {
				//force the progress bar to 100, so it doesn't lag behind the text
				Progress = 100;
				Thread.Sleep(100);

				State = EInstallState.Unzipping;
				StatusText = "Unzipping...";
				DoUnzip();
			}
			else {
				StatusMessage = "FenlaLia v4 was unable to download this addon. This can occur if the network connection is lost.";
				StatusText = "Download Failed";
				DoFinish(false);
			}
		}

		private void OnUnzipComplete(bool successful) {
			if (!IsActive)
				return;
			if (successful) {
				StatusText = "Copying Files...";
				DoFileCopy();
			}
			else {
				StatusMessage = "FenlaLia v4 was unable to unzip this addon. This can occur if the download is corrupt, or was improperly packaged.";
				StatusText = "Unzipping Failed";
				DoFinish(false);
			}
		}

		private void OnCopyComplete(bool successful) {
			if (!IsActive)
				return;
			if (!successful) {
				StatusMessage = "FenlaLia v4 was unable to copy files to the installation folder. This can occur if the files are in use, or you do not have Full Access permissions on the installation folder.";
				StatusText = "Installation Failed";
			}
			DoFinish(successful);
		}
		#endregion

		#region Install Steps

		private void DoDownloadToken() {
			if (!IsActive)
				return;
			try {
				// Any exception, including one from reading IPAddress on a null token, lands in
				// the catch, which reports failure with no address.
				CDownloadToken tok = CServiceProxy.Instance.TryCall(
					(svc) => svc.GetSecureDownloadToken(
						this.InstallFile.Id,
						CServiceProxy.Instance.UserID,
						false,
						CServiceProxy.Instance.SubscriptionToken)
				);
				OnDownloadTokenComplete(true, tok.IPAddress, tok.Timestamp);
			}
			catch (Exception ex) {
				Logger.Log("Addon Install - Download Token Failure! Details: {0}", ELogLevel.Error, ex.CompleteDetails());
				OnDownloadTokenComplete(false, null, DateTime.UtcNow);
			}
		}

		private void DoDownload() {
			if (!IsActive)
				return;
			this._webClient = CHttpUtility.GetWebClient(60);
			_webClient.UseDefaultCredentials = true;

			try {
				StatusText = "Preparing Download...";
				this.Progress = 0;

				//begin the XFER
				_zippedFilename = Path.Combine(CUtility.TempPath, CUtility.UniqueNumber.ToString()) + ".zip";
				_downloadTimestamp = DateTime.UtcNow;
				_webClient.DownloadProgressChanged += this.WebClient_DownloadProgressChanged;
				_webClient.DownloadFileCompleted += this.WebClient_DownloadFileCompleted;
				_webClient.DownloadFileAsync(new Uri(this.SecureDownloadURL), _zippedFilename);

				//wait for it to complete or timeout
				while (this.State == EInstallState.Downloading || this.State == EInstallState.StartingDownload) {
					//sleep so we don't chew CPU
					Thread.Sleep(1000);

					//make sure the webclient doesn't stall
					if (DateTime.UtcNow.Subtract(_downloadTimestamp).TotalSeconds >= 30)
						_webClient.CancelAsync();
				}
			}
			catch (Exception ex) {
				Logger.Log("Addon Install - Download Failure! Details: {0}", ELogLevel.Error, ex.CompleteDetails());
				// A busy client reports the cancel through its completed event; an idle one never started.
				try { if (_webClient.IsBusy) { _webClient.CancelAsync(); return; } }
				catch { }
				this.OnDownloadComplete(false);
			}
		}

		private void DoUnzip() {
			if (!IsActive)
				return;
			try {
				// Extracts into a fresh temp folder named by a unique number and replaces existing
				// files without asking; the null filters extract every entry, and the final false
				// leaves file times unrestored.
				_unzippedFolder = Path.Combine(CUtility.TempPath, CUtility.UniqueNumber.ToString());
				FastZip zip = new FastZip();
				zip.ExtractZip(_zippedFilename, _unzippedFolder, FastZip.Overwrite.Always, null, null, null, false);
				OnUnzipComplete(true);
			}
			catch (Exception ex) {
				Logger.Log("Addon Install - Unzip Failure! Details: {0}", ELogLevel.Error, ex.CompleteDetails());
				OnUnzipComplete(false);
			}
		}

		private void DoFileCopy() {
			if (!IsActive)
				return;
			try {
				// The backup is taken before the modules are deleted so that the catch below can
				// restore it; if BackupFiles itself throws, _backupFolder stays null and no
				// restore is tried.
				_backupFolder = this.InstalledAddOn.BackupFiles();
				this.InstalledAddOn.DeleteModules(false);

				CFileUtility.CopyFolder(_unzippedFolder, this.InstalledAddOn.GameInstance.AddOnPath.FullName, false);
				OnCopyComplete(true);
			}
			catch (Exception ex) {
				Logger.Log("Addon Install - File Copy Failure! Details: {0}", ELogLevel.Error, ex.CompleteDetails());

				try {
					if (_backupFolder != null)
						DoFileRestore();
				}
				catch (Exception ex2) {
					Logger.Log("Addon Install - File Restore Failure! Details: {0}", ELogLevel.Error, ex2.CompleteDetails());
				}

				OnCopyComplete(false);
			}
		}

		/// <summary>
		/// Every path ends here. On failure, a task already marked NotInstalled is left alone;
		/// otherwise an add-on that no longer validates is uninstalled and the task becomes Failed.
		/// DownloadProgress is reset on the add-on only, so the task's own Progress keeps its last
		/// value, and OnCompletion must be set before any path reaches this method.
		/// </summary>
		private void DoFinish(bool successful) {
			if (successful) {
				this.InstalledAddOn.DateUpdated = DateTime.UtcNow;
				this.InstalledAddOn.InstalledFile = this.InstallFile;
				//if the status is not reinstall, force it to upgrade complete
				if (this.InstalledAddOn.Status != EAddOnStatus.ReInstall)
					this.InstalledAddOn.Status = EAddOnStatus.UpgradeComplete;
				this.StatusText = "Complete - " + this.FileSize;
				this.State = EInstallState.Finished;
				// The State setter has just copied Finished into the add-on, so the add-on is
				// reset to NotInstalled.
				this.InstalledAddOn.InstallState = EInstallState.NotInstalled;
			}
			else {
				if (this.State != EInstallState.NotInstalled) {
					if (!this.InstalledAddOn.IsValidInstall())
						this.InstalledAddOn.Uninstall(true);
					this.State = EInstallState.Failed;
				}
			}

			this.InstalledAddOn.DownloadProgress = 0;
			this.DoCleanup();

			this.OnCompletion(this);
		}

		private void DoFileRestore() {
			Logger.Log("Addon Install - Restoring backup for failed install from: {0}", ELogLevel.Info, _backupFolder);
			CFileUtility.CopyFolder(_backupFolder, this.InstalledAddOn.GameInstance.AddOnPath.FullName, true);
		}

		#endregion

		#region Cleanup

		/// <summary>
		/// Up to three attempts, with a 500 ms sleep after each failure including the last, so a
		/// locked file costs about 1.5 seconds; only the last exception is logged.
		/// </summary>
		private void DoCleanupZip() {
			if (_zippedFilename == null || !File.Exists(_zippedFilename))
				return;
			Exception e = null;
			//try 2 more times with a 500ms delay
			for (int i = 1; i <= 3; i++) {
				try {
					File.Delete(_zippedFilename);
				}
				catch (Exception ex) {
					e = ex;
					Thread.Sleep(500);
					continue;
				}
				return;
			}
			Logger.Log("Addon Install - Unable to delete downloaded package. Details: {0}", ELogLevel.Error, e.CompleteDetails());
		}

		private void DoCleanupBackup() {
			if (_backupFolder == null || !Directory.Exists(_backupFolder))
				return;
			Directory.Delete(_backupFolder, true);
		}

		private void DoCleanupUnzipped() {
			if (_unzippedFolder == null || !Directory.Exists(_unzippedFolder))
				return;
			Directory.Delete(_unzippedFolder, true);
		}

		/// <summary>
		/// Each delete has its own try, so a failure in one does not skip the others.
		/// </summary>
		private void DoCleanup() {
			try { this.DoCleanupZip(); } catch (Exception ex) { Logger.Log("Addon Install - Unable to delete downloaded package. Details: {0}", ELogLevel.Error, ex.CompleteDetails()); }
			try { this.DoCleanupBackup(); } catch (Exception ex) { Logger.Log("Addon Install - Unable to delete backup folder. Details: {0}", ELogLevel.Error, ex.CompleteDetails()); }
			try { this.DoCleanupUnzipped(); } catch (Exception ex) { Logger.Log("Addon Install - Unable to delete unzipped folder. Details: {0}", ELogLevel.Error, ex.CompleteDetails()); }
		}

		#endregion

		#region Events

		private void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e) {
			bool isResponseValid = false;

			// The headers are read before the client is disposed, and any exception here leaves
			// the response counted as invalid.
			if (_webClient != null) {
				try {
					isResponseValid = IsResponseValid(_webClient.ResponseHeaders);
					_webClient.Dispose();
				}
				catch {
				}
			}
			// Success needs all three: a valid response, no error and no cancellation, so a
			// stalled download that the polling loop cancelled counts as failed.
			this.OnDownloadComplete(isResponseValid && (e.Error == null) && !e.Cancelled);
		}

		private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e) {
			// Progress and completion are both posted to the thread pool, so a report can arrive after the
			// download has finished; it must not put the task back into Downloading.
			if (this.State != EInstallState.StartingDownload && this.State != EInstallState.Downloading)
				return;
			if (this.FileSize.Length == 0) {
				this.FileSize = e.TotalBytesToReceive.ToFriendlyByteSize();
			}
			this.State = EInstallState.Downloading;
			this.StatusText = "Downloading - " + e.BytesReceived.ToFriendlyByteSize() + " of " + e.TotalBytesToReceive.ToFriendlyByteSize();
			this.Progress = e.ProgressPercentage;
			// Each report resets the stall timer that the polling loop in DoDownload checks.
			_downloadTimestamp = DateTime.UtcNow;
		}
		#endregion

		/// <summary>
		/// Rejects a response with no Content-Type header or with one naming text/html in any
		/// casing. For example, "Text/HTML; charset=utf-8" fails and "application/zip" passes.
		/// </summary>
		private bool IsResponseValid(WebHeaderCollection responseHeaders) {
			if ((responseHeaders == null) ||
				(responseHeaders.AllKeys == null) ||
				(!responseHeaders.AllKeys.Contains("Content-Type")))
				return false;

			string contentType = responseHeaders["Content-Type"];
			if ((contentType != null) &&
				(contentType.ToLowerInvariant().Contains("text/html")))
				return false;

			return true;
		}

	}

}
