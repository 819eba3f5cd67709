/*
 * Keeps one shared list of download tasks in step with the install manager's queue and counts the
 * tasks still running. The constructor subscribes to queue changes and to install start and
 * completion, and each of these handlers ends by raising DownloadUpdated with a null sender and
 * null arguments. Tasks enter the list only when the queue reports an addition and leave only
 * through ClearList, and both paths take _queueLock.
 */
using Dratavo.FenlaLia.Enumerations;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace Dratavo.FenlaLia.Common {
	public class CDownloadManager : INotifyPropertyChanged {
		#region Events

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string name) {
			PropertyChangedEventHandler handler = this.PropertyChanged;
			if (handler != null) {
				handler(this, new PropertyChangedEventArgs(name));
			}
		}

		public event EventHandler DownloadUpdated;

		#endregion

		#region Member Variables

		private BaseObservableCollection<IDownloadTask> _tasks = new BaseObservableCollection<IDownloadTask>();
		private int _taskCount;
		/// <summary>
		/// Taken by both the add path and ClearList, so a removal never runs alongside an addition.
		/// </summary>
		private object _queueLock = new object();

		#endregion

		public BaseObservableCollection<IDownloadTask> Tasks {
			get {
				return _tasks;
			}
		}

		public void ClearList() {
			lock (_queueLock) {
				// Matches are gathered first and removed afterward, so the collection is not
				// changed while it is being enumerated; the foreach casts each match to
				// CInstallTask. TaskCount needs no refresh here because finished and failed tasks
				// were never counted.
				List<CInstallTask> toRemove = new List<CInstallTask>();
				foreach (CInstallTask task in from p in CDownloadManager.Instance.Tasks where p.State == EInstallState.Failed || p.State == EInstallState.Finished select p) {
					toRemove.Add(task);
				}

				foreach (CInstallTask task in toRemove) {
					CDownloadManager.Instance.Tasks.RemoveSafely(task);
				}
			}
		}
		#region Singleton

		private static readonly CDownloadManager _instance = new CDownloadManager();

		public static CDownloadManager Instance {
			get {
				return _instance;
			}
		}

		public CDownloadManager() {
			CInstallManager.Instance.InstallQueue.CollectionChanged += InstallQueue_CollectionChanged;
			CInstallManager.Instance.InstallCompleted += InstallManager_StartedCompleted;
			CInstallManager.Instance.InstallStarted += InstallManager_StartedCompleted;
		}
		#endregion

		void InstallManager_StartedCompleted(object sender, EventArgs e) {
			if (DownloadUpdated != null)
				DownloadUpdated(null, null);
		}

		#region Methods

		private void InstallQueue_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
			if (e.Action == NotifyCollectionChangedAction.Add) {
				// NewItems is copied before the lock is taken, and the cast throws if the queue
				// adds anything other than a CInstallTask.
				List<CInstallTask> localAdded = new List<CInstallTask>(e.NewItems.Cast<CInstallTask>());
				lock (_queueLock) {
					foreach (CInstallTask task in localAdded) {
						this.Tasks.AddSafely(task);
					}
				}
			}

			// Runs for every kind of queue change, not only additions.
			this.RefreshTaskCount();
			if(DownloadUpdated != null)
				DownloadUpdated(null, null);
		}

		private void RefreshTaskCount() {

			// For tasks in the Pending, Downloading and Finished states, the count is 2.
			this.TaskCount = (from p in this.Tasks
							  where p.State != EInstallState.Finished && p.State != EInstallState.Failed
							  select p).Count();
		}

		#endregion

		#region Properties

		public int TaskCount {
			get {
				return _taskCount;
			}
			set {
				// IsIdle has no field of its own, so its notification is raised here whenever the
				// count changes, for example from 1 to 0.
				if (_taskCount != value) {
					_taskCount = value;

					OnPropertyChanged("TaskCount");
					OnPropertyChanged("IsIdle");
				}
			}
		}

		public bool IsIdle {
			get {
				return this.TaskCount == 0;
			}
		}

		#endregion
	}
}
