/*
 * Runs add-on install tasks through one shared queue and starts no more than ThreadLimit of them
 * in a single ProcessQueue pass. QueueInstall adds a task unless the same add-on for the same game
 * instance is already queued, and sets the task's OnCompletion to OnInstallComplete, which runs
 * ProcessQueue again. ProcessQueue removes finished tasks and starts pending ones up to the limit.
 * Each read and write of the queue goes through a Safely* wrapper that moves onto the main
 * dispatcher when called from another thread. Service connect and disconnect events drive Start
 * and Shutdown, and Shutdown stops, disposes and clears every queued task.
 */
namespace Dratavo.FenlaLia.Common
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Threading;

    using Dratavo.AddOns;
    using Dratavo.FenlaLia.Enumerations;

    public class CInstallManager : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The single instance, created by the static constructor; the private constructor keeps
        /// other code from making more.
        /// </summary>
        private static readonly CInstallManager _instance; 
        public static CInstallManager Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Holds pending, running and finished tasks together; finished ones stay in it until the
        /// next ProcessQueue pass removes them.
        /// </summary>
        private BaseObservableCollection<CInstallTask> _installQueue;
        /// <summary>
        /// Only takes effect for premium accounts; for anyone else ThreadLimit reads as 1 whatever
        /// this holds.
        /// </summary>
        private int _threadLimit = 3;

        #region Constructor & PropertyChanged

        static CInstallManager()
        {
            _instance = new CInstallManager();
        }

        /// <summary>
        /// Runs once, from the static constructor, so CServiceProxy.Instance must be usable the
        /// first time CInstallManager is touched.
        /// </summary>
        private CInstallManager()
        {
            _installQueue = new BaseObservableCollection<CInstallTask>();

            /*
             * Shut down when the service disconnects, start again when it connects.
             */
            CServiceProxy.Instance.ServiceDisconnected += CServiceProxy_ServiceDisconnected;
            CServiceProxy.Instance.ServiceConnected += CServiceProxy_ServiceConnected;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
            // Copying the delegate to a local keeps a handler that unsubscribes between the null
            // check and the call from causing a null invocation.
            if (handler != null) handler(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        void CServiceProxy_ServiceDisconnected(object sender, CEventArgs<bool, string> e)
        {
            this.Shutdown();
        }

        void CServiceProxy_ServiceConnected(object sender, EventArgs e)
        {
            this.Start();
        }


        #endregion
        #region Events

        public event EventHandler InstallStarted;
        public event EventHandler InstallCompleted;

        #endregion

        #region Public Methods

        /// <summary>
        /// The duplicate check uses the add-on's own GameInstance id, not instanceId. A second
        /// request for the same add-on is dropped while any task for it is still queued, including
        /// a finished one not yet removed.
        /// </summary>
        public void QueueInstall(int instanceId, CInstalledAddOn addon, CAddOnFile file)
        {
            // Runs outside the try, so a null addon or GameInstance throws to the caller instead
            // of being reported on the add-on.
            if (SafelyIsAlreadyQueued(addonID: addon.Id, gameInstanceID: addon.GameInstance.Id))
                return;

            try
            {
                CInstallTask task = new CInstallTask(instanceId, addon, file);
                task.OnCompletion = OnInstallComplete;
                SafelyQueueInstall(task);
            }
            catch (Exception ex)
            {
                // A failure to build the task is reported on the add-on rather than thrown.
                addon.InstallState = EInstallState.Failed;
                addon.DownloadStatus = "Failed to Queue Update";
                addon.DownloadStatusMessage = string.Format("Exception Details: {0}", ex.Message);
            }

            // Runs even after a failure, so other pending tasks still get a chance to start.
            ProcessQueue();
        }

        /// <summary>
        /// Raised with neither sender nor arguments. The ProcessQueue pass that follows removes the
        /// finished task and fills the slot it freed.
        /// </summary>
        public void OnInstallComplete(CInstallTask task)
        {
            if (InstallCompleted != null)
                InstallCompleted(null, null);

            ProcessQueue();
        }

        /// <summary>
        /// Start processing installs if not already started.
        /// </summary>
        public void Start()
        {
            if (Started)
                return;

            // Must be set before ProcessQueue, which returns at once while Started is false.
            Started = true;
            // Installs queued while stopped begin now.
            ProcessQueue();
        }

        /// <summary>
        /// Shut down the install manager and destroy all tasks.
        /// </summary>
        public void Shutdown()
        {
            Logger.Log("Install Manager Shutting Down");
            // Cleared before tasks are stopped, so a completion that triggers ProcessQueue during
            // teardown starts nothing new.
            Started = false;

            ShutdownTasks();
            OnPropertyChanged("QueueCount");
        }
        private void ShutdownTasks()
        {
            // The queue is bound to the UI, so it is walked and cleared on the main thread.
            if (!CUtility.MainDispatcher.CheckAccess())
            {
                // Invoke blocks until the main thread has run the cleanup, so Shutdown returns
                // only after the queue is empty.
                CUtility.MainDispatcher.Invoke(DispatcherPriority.Background, (Action)ShutdownTasks);
                return;
            }

            try
            {
                // An exception from one task ends the loop, so tasks after it are neither shut
                // down nor disposed, though the Clear below still removes them.
                foreach (CInstallTask task in _installQueue)
                {
                    task.Shutdown();
                    task.Dispose();
                }
            }
            catch
            {
            }
            // Cleared even when stopping a task throws, so no stale task stays queued.
            _installQueue.Clear();
        }

        #endregion

        #region Thread-Safe Collection methods

        /// <summary>
        /// Called only from ProcessQueue, which is already on the main thread, so both steps run
        /// directly and nothing changes the queue between them.
        /// </summary>
        private void SafelyRemoveCompletedTasks()
        {
            var completedTasks = SafelyGetCompletedTasks();
            if (CUtility.MainDispatcher.CheckAccess())
                RemoveCompletedTasks(completedTasks);
            else
                CUtility.MainDispatcher.Invoke(DispatcherPriority.Background, (Action)(() => { RemoveCompletedTasks(completedTasks); }));
        }
        /// <summary>
        /// A null list (from a failed query) or an empty one does nothing. An exception stops the
        /// loop and leaves the remaining finished tasks for the next pass.
        /// </summary>
        private void RemoveCompletedTasks(List<CInstallTask> completedTasks)
        {
            if (completedTasks == null || completedTasks.Count == 0)
                return;
            try
            {
                foreach (CInstallTask task in completedTasks)
                {
                    task.Dispose();
                    _installQueue.RemoveSafely(task);
                }
            }
            catch
            {
            }
        }

        private bool SafelyIsAlreadyQueued(int addonID, int gameInstanceID)
        {
            if (CUtility.MainDispatcher.CheckAccess())
                return IsAlreadyQueued(addonID, gameInstanceID);
            else
                return (bool)CUtility.MainDispatcher.Invoke(DispatcherPriority.Background, (Func<bool>)(() =>
                {
                    return IsAlreadyQueued(addonID, gameInstanceID);
                }));
        }
        /// <summary>
        /// A query that throws counts as not queued, so QueueInstall would go on to add the task.
        /// </summary>
        private bool IsAlreadyQueued(int addonID, int gameInstanceID)
        {
            try
            {
                return _installQueue.Any(p => (p.InstalledAddOn.Id == addonID) && (p.InstalledAddOn.GameInstance.Id == gameInstanceID));
            }
            catch
            {
                return false;
            }
        }

        private List<CInstallTask> SafelyGetCompletedTasks()
        {
            if (CUtility.MainDispatcher.CheckAccess())
                return GetCompletedTasks();
            else
                return (List<CInstallTask>)CUtility.MainDispatcher.Invoke(DispatcherPriority.Background, (Func<List<CInstallTask>>)(() =>
                {
                    return GetCompletedTasks();
                }));
        }
        /// <summary>
        /// Installed and Failed both count as finished. Returns null instead of throwing, and
        /// RemoveCompletedTasks treats that as nothing to remove.
        /// </summary>
        private List<CInstallTask> GetCompletedTasks()
        {
            try
            {
                return _installQueue.Where(p => ((p.State == EInstallState.Installed) || (p.State == EInstallState.Failed))).ToList();
            }
            catch
            {
                return null;
            }
        }

        private void SafelyQueueInstall(CInstallTask task)
        {
            if (CUtility.MainDispatcher.CheckAccess())
                QueueInstall(task);
            else
                CUtility.MainDispatcher.Invoke(DispatcherPriority.Background, (Action)(() => { QueueInstall(task); }));
        }
        /// <summary>
        /// Exceptions from AddSafely are swallowed here, so the catch in the public QueueInstall
        /// never sees them and the add-on's state is left unchanged.
        /// </summary>
        private void QueueInstall(CInstallTask task)
        {
            try
            {
                _installQueue.AddSafely(task);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Includes finished tasks that have not yet been removed.
        /// </summary>
        public int SafelyGetTotalCount()
        {
            if (CUtility.MainDispatcher.CheckAccess())
                return GetTotalCount();
            else
                return (int)CUtility.MainDispatcher.Invoke(DispatcherPriority.Background, (Func<int>)(() =>
                {
                    return GetTotalCount();
                }));
        }
        private int GetTotalCount()
        {
            try
            {
                return _installQueue.Count;
            }
            catch
            {
                return 0;
            }
        }

        private int SafelyGetQueueCount()
        {
            if (CUtility.MainDispatcher.CheckAccess())
                return GetQueueCount();
            else
                return (int)CUtility.MainDispatcher.Invoke(DispatcherPriority.Background, (Func<int>)(() =>
                {
                    return GetQueueCount();
                }));
        }
        /// <summary>
        /// Counts every task that has left Pending, which after the removal step in ProcessQueue
        /// means the running ones. On error it returns ThreadLimit, so ProcessQueue's loop starts
        /// nothing.
        /// </summary>
        private int GetQueueCount()
        {
            try
            {
                return _installQueue.Count(p => (p.State != EInstallState.Pending));
            }
            catch
            {
                return ThreadLimit;
            }
        }

        private CInstallTask SafelyGetNextTask()
        {
            if (CUtility.MainDispatcher.CheckAccess())
                return GetNextTask();
            else
                return (CInstallTask)CUtility.MainDispatcher.Invoke(DispatcherPriority.Background, (Func<CInstallTask>)(() =>
                {
                    return GetNextTask();
                }));
        }
        /// <summary>
        /// Takes the first pending task in collection order, so installs start in the order they
        /// were queued.
        /// </summary>
        private CInstallTask GetNextTask()
        {
            try
            {
                return _installQueue.FirstOrDefault(p => (p.State == EInstallState.Pending));
            }
            catch
            {
                return null;
            }
        }

        public int SafelyGetCountByInstance(int instanceID)
        {
            if (CUtility.MainDispatcher.CheckAccess())
                return GetCountByInstance(instanceID);
            else
                return (int)CUtility.MainDispatcher.Invoke(DispatcherPriority.Background, (Func<int>)(() =>
                {
                    return GetCountByInstance(instanceID);
                }));
        }
        /// <summary>
        /// Matches on the task's GameInstanceId and includes finished tasks that are still in the
        /// queue.
        /// </summary>
        private int GetCountByInstance(int instanceID)
        {
            try
            {
                return _installQueue.Count(p => (p.GameInstanceId == instanceID));
            }
            catch
            {
                return 0;
            }
        }

        #endregion

        /// <summary>
        /// New install tasks are started when possible.
        /// </summary>
        private void ProcessQueue()
        {
            // Runs on the main thread only: two passes at once could both pick the same pending task.
            if (!CUtility.MainDispatcher.CheckAccess())
            {
                CUtility.MainDispatcher.Invoke(DispatcherPriority.Background, (Action)ProcessQueue);
                return;
            }

            if (!this.Started)
                return;

            // Finished tasks go first, so they neither hold a slot nor count as running.
            SafelyRemoveCompletedTasks();

            var queueCount = SafelyGetQueueCount();

            // Example: with ThreadLimit 3 and one task running, queueCount is 1 and the loop runs
            // for i = 1 and 2, starting up to two pending tasks. At or above the limit it runs
            // zero times.
            for (int i = queueCount; i < ThreadLimit; i++)
            {
                var nextInstall = SafelyGetNextTask();
                if (nextInstall == null)
                    break;

                // The next lookup returns the first task still Pending, so the loop relies on
                // BeginInstall taking this task out of that state.
                nextInstall.BeginInstall();
                if (InstallStarted != null)
                    InstallStarted(null, null);
            }

            OnPropertyChanged("QueueCount");
        }

        #region Properties

        /// <summary>
        /// Exposed for binding; because it raises change notifications, it should only be changed
        /// on the main thread, as the wrappers above do.
        /// </summary>
        public ObservableCollection<CInstallTask> InstallQueue
        {
            get { return _installQueue; }
        }

        public bool Started { get; set; }

        /// <summary>
        /// Maximum number of installs running at once. Non-premium users are limited to 1.
        /// 
        /// Default ThreadLimit is 3.
        /// </summary>
        public int ThreadLimit
        {
            // Reads the proxy's premium flag on every get, so the effective limit follows that
            // flag without any setter call.
            get { return (!BaseSingleton<CServiceProxy>.Instance.IsPremium) ? 1 : _threadLimit; }

            set
            {
                // Only a real change runs ProcessQueue. Raising the limit starts waiting tasks at
                // once; lowering it stops nothing already running.
                if (_threadLimit != value)
                {
                    _threadLimit = value;
                    ProcessQueue();
                }
            }
        }

        #endregion
    }
}
