using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

using Dratavo;
using Dratavo.AddOns;
using Dratavo.FenlaLia.Common;
using Dratavo.Extensions;
using Dratavo.Net;

namespace Dratavo.FenlaLia.Common
{
	/// <summary>
	/// Local cache of add-on records, filled from a zipped feed download or from per-id service
	/// calls. All list changes go through _collectionLock.
	/// </summary>
	public class CAddOnDatabase : BaseLocalDatabase<CAddOnDatabase, List<CAddOn>>
	{
		private string _zippedFilename;
		private string _unzippedFilename;
		private DateTime _downloadDate;
		private bool _isBusy;
		private bool isUnzipping;

		public event EventHandler<CEventArgs<bool>> CacheUpdated;
		public event EventHandler<CEventArgs<double, string>> ProgressChanged;

		public CAddOnDatabase() :
			base()
		{
			// Cached data with a CacheVersion below this value makes DetermineFeedTimespan request
			// the full AllTime feed.
			_currentFileVersion = 16;
			_databaseFilename = CUtility.DataPath + "\\AddOnDatabase.dat";
		}

		public override bool SaveToDisk()
		{
			// Pruning and the cache-date reset are best effort. Any failure is swallowed so the
			// save below still runs.
			try
			{
				// Ids installed across every game instance; only these add-ons are kept and
				// persisted.
				List<int> installedAddonIDs = new List<int>();
				foreach (CGameInstance instance in CGameInstanceDatabase.Instance.GamesInstances)
				{
					installedAddonIDs.AddRange(instance.InstalledAddOns.Select(p => p.Id));
				}

				// Remove any non-installed addons
				lock (_collectionLock)
					this.AddOns.RemoveAll(p => !installedAddonIDs.Contains(p.Id));

				// We're set minimum datetime here because the client service returns a cached result on its end
				// This could cause us to serve old cache up to 2 hours when a game instance is added or when new add-ons are installed
				_collection.CacheDate = DateTime.MinValue;
			}
			catch
			{
				// Do nothing, we don't care...
			}
			
			// Save to disk
			return base.SaveToDisk();
		}

		public override bool Initialize()
		{
			// Did we previously get initialized?
			if (IsInitialized)
			{
				// All done...
				return true;
			}

			// Neat Fact (TM): This calls base.Initialize, then calls Cleanup
			IsInitialized = base.Initialize();

			// Cleanup data
			Cleanup();

			// Return result
			return IsInitialized;
		}

		/// <summary>
		/// Null entries are removed first so the Name and DefaultFile predicates never dereference
		/// null.
		/// </summary>
		private void Cleanup()
		{
			lock (_collectionLock)
			{
				try
				{
					//check for any data invalidations
					//[AddOn is null] bug
					this.AddOns.RemoveAll(p => p == null);

                    //[Name is null] bug
                    this.AddOns.RemoveAll(p => p.Name == null);

					//[DefaultFile is null] bug
					this.AddOns.RemoveAll(p => p.DefaultFile == null);
				}
				catch (Exception e)
				{
					// Failed, log
					Logger.Log("CAddOnDatabase - Cleanup Failure! Details: {0}", ELogLevel.Error, e.CompleteDetails());

					// If validation fails, the whole cache is discarded rather than keeping a list
					// that could not be checked.
					_collection = new BaseCacheableCollection<List<CAddOn>>();
				}
			}
		}

		public void UpdateCache()
		{
			// _isBusy is cleared only in RaiseCacheUpdated, so repeat calls are ignored until the
			// download and unzip chain succeeds or fails.
			if (_isBusy)
			{
				// Do nothing when busy
				return;
			}

			// Set the busy flag
			_isBusy = true;

			// Progress report
			this.ReportProgress(0.0, "Downloading Addon Database...");

			// Kick off a new thread to do the work
			Thread downloadThread = new Thread(DoUpdateCache) { Name = "AddonDatabaseUpdateCacheThread" };
			// The work continues off this thread: download, then downloadComplete, then doUnzip,
			// then RaiseCacheUpdated.
			downloadThread.Start();
		}

		public string PresentationPreferences
		{
			get { return _collection.PresentationPreferences as string; }
			set { _collection.PresentationPreferences = value; }
		}

		/// <summary>
		/// Enum members are read as hour counts. Enum.GetValues returns them in ascending order, so
		/// the first member above the elapsed hours is the smallest span that covers the gap.
		/// AllTime is used when none does.
		/// </summary>
		private EFeedTimespan DetermineFeedTimespan()
		{
			// Determine if we need to request anything at all
			if (_collection.CacheVersion < _currentFileVersion || _collection.Data == null)
			{
				// Get em all, 
				return EFeedTimespan.AllTime;
			}
			else
			{
				DateTime lastChecked = _collection.CacheDate;

				// Calculate out number of hours since last cache
				double hoursSinceLastCheck = DateTime.UtcNow.Subtract(lastChecked).TotalHours;

				// Determine best time span
				EFeedTimespan timespan = EFeedTimespan.AllTime;
				foreach (EFeedTimespan currentTimespan in Enum.GetValues(typeof(EFeedTimespan)))
				{
					// The comparison is strict, so elapsed time exactly equal to a member's hours
					// moves on to the next larger span.
					if (hoursSinceLastCheck < (int)currentTimespan)
					{
						// Selecting this one
						timespan = currentTimespan;
						break;
					}
				}

				return timespan;
			}
		}

		private void DoUpdateCache()
		{
			Thread.Sleep(100);

			// Determine correct timespan to upload
			EFeedTimespan timespan = DetermineFeedTimespan();

			DoDownload(timespan);
		}

		private void DoDownload(EFeedTimespan timespan)
		{
			// Download zip file
			using (WebClientWithTimeout webClient = new WebClientWithTimeout(10))
			{
				webClient.Proxy = CHttpUtility.Proxy;
				webClient.UseDefaultCredentials = true;

				try
				{
					// Temp paths are kept in fields so doCleanup can delete them after either
					// success or failure.
					_zippedFilename = CUtility.GetNextTempfile(".zip");
					_downloadDate = DateTime.UtcNow;

					webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(WebClient_DownloadProgressChanged);
					webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(WebClient_DownloadFileCompleted);

					string downloadUrl = CClientServiceConstants.GetStaticUrl("feed/" + timespan.ToString() + ".zip");
					// Completion arrives via WebClient_DownloadFileCompleted. The catch here only
					// covers failures while starting the request.
					webClient.DownloadFileAsync(new Uri(downloadUrl), _zippedFilename);
				}
				catch (Exception ex)
				{
					// Failed, log
					Logger.Log("CAddOnDatabase - Download Failure! Details: {0}", ELogLevel.Error, ex.CompleteDetails());

					// Update listeners
					downloadComplete(false);
				}
			}
		}

		private void downloadComplete(bool successful)
		{
			if (successful)
			{
				Thread unzipThread = new Thread(doUnzip) { Name = "AddonDatabaseUnzipCacheThread" };
				unzipThread.Start();
			}
			else
			{
				RaiseCacheUpdated(false);
			}
		}

		/// <summary>
		/// Fakes progress at one point per 100ms, from 51 to at most 90 (about 4 seconds). It stops
		/// early once doUnzip clears isUnzipping.
		/// </summary>
		private void AnimateProgress()
		{
			// Animate progress bar from 50% - 90% while decompressing animation...
			// I know this isn't ideal, but will make the UX less jarring
			double progress = 50.0;
			while (progress < 90.0 && isUnzipping)
			{
				// Sleep 100ms first
		        Thread.Sleep(100);

				if (isUnzipping)
				{
					ReportProgress(++progress, null);
				}
			}
		}

		private void doUnzip()
		{
			try
			{
				// Progress report
				ReportProgress(50, "Unzipping Addon Database...");

				// Set flag for unzipping
				isUnzipping = true;

				// Start up animate thread
				Thread animateThread = new Thread(AnimateProgress) {Name = "AddonDatabaseAnimateProgressThread"};
				animateThread.Start();

				// Unzip the file
				_unzippedFilename = CUtility.GetNextTempfile(".zip");
				Common.Utility.UncompressFile(_zippedFilename, _unzippedFilename);

				// The binder decides which types the feed stream may be deserialized into.
				BinaryFormatter formatter = new BinaryFormatter { Binder = new CFeedSerializationBinder() };
				List<CAddOn> result = null;

				// Now load it up in the database
				using (FileStream input = new FileStream(_unzippedFilename, FileMode.Open))
				{
					// Deserialize
					result = formatter.Deserialize(input) as List<CAddOn>;
				}

				// Stop animation
				isUnzipping = false;

				// Progress report
				ReportProgress(90, "Updating Addon Database...");

				// Update each item in the database, track percent so that we better much UI
				double lastReportedProgress = 0.0;
				double currentCount = 0.0;
				foreach (CAddOn addon in result)
				{
					// Maps item progress onto the 90–100 band and reports only after a move of at
					// least 0.1. With 1000 items each item adds 0.01, so a report goes out every
					// 10 items.
					double percentComplete = ((++currentCount) / result.Count) * 10.0;
					if (percentComplete - lastReportedProgress >= 0.1)
					{
						// Record last reported and report
						lastReportedProgress = percentComplete;
						ReportProgress(90.0 + lastReportedProgress, null);
					}

					UpsertAddOn(addon);
				}

				// Cleanup the database
				Cleanup();

				// Set the cache date
				_collection.CacheDate = _downloadDate;
				_collection.CacheVersion = _currentFileVersion;

				// Notify listeners
				RaiseCacheUpdated(true);
			}
			catch (Exception ex)
			{
				// Failed, log
				Logger.Log("CAddOnDatabase - Unzip Exception! Details: {0}", ELogLevel.Error, ex.CompleteDetails());

				// Notify listeners
				RaiseCacheUpdated(false);
			}
		}

		public bool IsBusy
		{
			get { return _isBusy; }
		}

		/// <summary>
		/// The final 100% progress is reported only when CacheUpdated has subscribers. Temp files
		/// are removed before the busy flag is cleared.
		/// </summary>
		private void RaiseCacheUpdated(bool success)
		{
			// Notify listeners
			if (CacheUpdated != null)
			{
				if (success)
				{
					ReportProgress(100.0, "Addon Database Updated");
				}
				else
				{
					ReportProgress(100.0, "Addon database could not be updated");
				}

				CacheUpdated(null, new CEventArgs<bool>(success));
			}

			// Do cleanup
			doCleanup();

			// Clear busy flag
			_isBusy = false;
		}

		private void doCleanup()
		{
			if (_zippedFilename != null)
			{
				try
				{
					if (File.Exists(_zippedFilename))
					{
						File.Delete(_zippedFilename);
					}
				}
				catch
				{
					// Don't care
				}
			}
			if (_unzippedFilename != null)
			{
				try
				{
					if (File.Exists(_unzippedFilename))
					{
						File.Delete(_unzippedFilename);
					}
				}
				catch
				{
					// Don't care
				}
			}
		}

		private void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			if (e.Error == null)
			{
				downloadComplete(true);
			}
			else
			{
				// Failed, log
				Logger.Log("CAddOnDatabase - Download Failure! Details: {0}", ELogLevel.Error, e.Error.CompleteDetails());

				// Update listeners
				downloadComplete(false);
			}
		}

		private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			// The download fills the 0–50 band. Integer division truncates, so 99 becomes 49.
			ReportProgress(e.ProgressPercentage/2, null);
		}

		/// <summary>
		/// Handler exceptions are swallowed so a listener cannot abort the worker thread.
		/// </summary>
		private void ReportProgress(double progress, string status)
		{
			if (ProgressChanged != null)
			{
				try
				{
					ProgressChanged(null, new CEventArgs<double, string>(progress, status));
				}
				catch
				{
					// Don't care
				}
			}
		}

		public void UpdateCache(int addonID, bool forceUpdate)
		{
			UpdateCache(new List<int>() { addonID }, forceUpdate);
		}

		/// <summary>
		/// Without force, ids already cached and not expired are skipped. A service failure is
		/// logged and leaves the cache unchanged.
		/// </summary>
		public void UpdateCache(List<int> addonIDs, bool forceUpdate)
		{
			if (addonIDs == null || addonIDs.Count == 0)
			{
				return;
			}

			// If we are not forcing an update, remove addons from request that we know about and have a fresh cache for.
			List<int> ids = null;
			if (forceUpdate)
			{
				ids = addonIDs;
			}
			else
			{
				ids = addonIDs.Where(p => !IsKnownAddOn(p) || GetAddOnById(p).IsCacheExpired).ToList();
			}

			// Nothing to do, early return.
			if (ids.Count == 0)
			{
				return;
			}

			List<CAddOn> addons = null;
			try
			{
				addons = CServiceProxy.Instance.TryCall(svc => svc.GetAddOns(ids));
			}
			catch (Exception e)
			{
				Logger.Log("CAddOnDatabase - UpdateCache Exception! Details: {0}", ELogLevel.Error, e.CompleteDetails());
				return;
			}

			foreach (CAddOn addon in addons)
			{
				UpsertAddOn(addon);
			}
		}

		public List<CAddOn> AddOns
		{
			get { return _collection.Data; }
		}

		public bool IsKnownAddOn(int addonID)
		{
			lock (_collectionLock)
			{
				return this.AddOns.Exists(p => p.Id == addonID);
			}
		}

		public List<CAddOn> GetAddOnsByGame(int gameID)
		{
			lock (_collectionLock)
			{
				return this.AddOns.Where(p => p.GameId == gameID).ToList();
			}
		}

		public CAddOn GetAddOnById(int addonID)
		{
			lock (_collectionLock)
			{
				return this.AddOns.FirstOrDefault(p => p.Id == addonID);
			}
		}

		public CAddOnFile GetAddOnFileById(int addonID, int fileID)
		{
			CAddOn addon = GetAddOnById(addonID);
			// Add-ons that are not cached return null without a service call. Only a missing file
			// on a cached add-on is fetched server side.
			if (addon == null || addon.LatestFiles == null)
			{
				return null;
			}

			CAddOnFile ret = addon.LatestFiles.FirstOrDefault(p => p.Id == fileID);
			if (ret != null)
			{
				return ret;
			}

			// If it's not cached lets request it server side
			try
			{
				ret = CServiceProxy.Instance.TryCall(svc => svc.GetAddOnFile(addonID, fileID));
			}
			catch (Exception e)
			{
				Logger.Log("AddOnDatabase - GetAddOnFileById Exception! Message: {0}", ELogLevel.Error, e.Message);
				return null;
			}

			return ret;
		}

		/// <summary>
		/// CacheDate is stamped with the local insert time, not the server's. The nested lock in
		/// IsKnownAddOn is fine because Monitor locks are reentrant on the same thread.
		/// </summary>
		public void UpsertAddOn(CAddOn addon)
		{
			lock (_collectionLock)
			{
				addon.CacheDate = DateTime.UtcNow;

				if (IsKnownAddOn(addon.Id))
				{
					// Upsert semantics
					this.AddOns.RemoveAll(p => p.Id == addon.Id);
				}

				this.AddOns.Add(addon);
			}
		}
	}
}
