/*
 * Runs a fixed sequence of startup checks on one background thread and raises Started when all of
 * them have run. Initialize must build the task list before Start is called. Each check executes
 * in list order and returns a Boolean. Shutdown clears the shared alive flag, which the worker
 * checks only between tasks. Passed combines the recorded task statuses, tolerating a firewall
 * failure when the connection check passed.
 */
using System;
using System.Collections.Generic;
using Dratavo.FenlaLia.Enumerations;
using System.Net;
using System.Linq;
using System.IO;

namespace Dratavo.FenlaLia.Common
{
    public static class CStartupManager
    {
        #region Globals

        private static List<CStartupTask> _startupTasks = new List<CStartupTask>();

        /// <summary>
        /// Shared between the caller thread and the worker. It is read once before each task, so a
        /// task already executing is never interrupted.
        /// </summary>
        public static Boolean _isAlive = true;
        private static System.Threading.Thread _startThread = null;

        #endregion Globals

        /// <summary>
        /// Raised on the worker thread with null sender and null arguments. It is not raised when
        /// processing is aborted.
        /// </summary>
        public static event EventHandler Started;

        #region Properties

        public static Boolean IsInitialized { get; set; }

        /// <summary>
        /// Only failed tasks are examined. A failed Firewall task still passes if Connection
        /// passed, while any other failed task makes the result false. For example, Firewall Failed
        /// and Connection Passed gives true; Firewall Failed and Connection Failed gives false.
        /// Tasks that have not run yet do not count against the result.
        /// </summary>
        public static Boolean Passed
        {
            get
            {
                IEnumerable<CStartupTask> criticalTasks = Tasks.Where(p => p.Status == EStartupTaskStatus.Failed);

                Boolean passed = true;
                foreach (CStartupTask task in criticalTasks)
                {
                    switch (task.Task)
                    {
                        case EStartupTask.Firewall:
                            passed &= Tasks.Exists(p => p.Status == EStartupTaskStatus.Passed && p.Task == EStartupTask.Connection);
                            break;
                        default:
                            passed &= task.Status == EStartupTaskStatus.Passed;
                            break;
                    }
                }

                return passed;
            }
        }

        public static List<CStartupTask> Tasks
        {
            get
            {
                return _startupTasks;
            }
        }

        #endregion Properties

        #region Methods

        #region Public methods

        public static void Initialize()
        {
            if (IsInitialized)
            {
                return;
            }

            // List order is execution order, so the firewall and connection checks run before the
            // databases are initialized. Each task is given its own time span, from 30 to 240
            // seconds.
            _startupTasks.Add(new CStartupTask(EStartupTask.Firewall, new StartupTaskProcessDelegate(CheckFirewall), TimeSpan.FromSeconds(30)));
            _startupTasks.Add(new CStartupTask(EStartupTask.Connection, new StartupTaskProcessDelegate(CheckConnection), TimeSpan.FromSeconds(30)));
            _startupTasks.Add(new CStartupTask(EStartupTask.GameDatabase, new StartupTaskProcessDelegate(CheckGameDatabase), TimeSpan.FromSeconds(240)));
            _startupTasks.Add(new CStartupTask(EStartupTask.AddOnDatabase, new StartupTaskProcessDelegate(CheckAddOnDatabase), TimeSpan.FromSeconds(60)));
            _startupTasks.Add(new CStartupTask(EStartupTask.GameInstanceDatabase, new StartupTaskProcessDelegate(CheckGameInstances), TimeSpan.FromSeconds(90)));
            _startupTasks.Add(new CStartupTask(EStartupTask.CoreCheck, new StartupTaskProcessDelegate(CheckCore), TimeSpan.FromSeconds(30)));

            IsInitialized = true;
        }

        public static CStartupTask GetTask(EStartupTask task)
        {
            return _startupTasks.FirstOrDefault(p => p.Task == task);
        }

        /// <summary>
        /// A second call is ignored while a run is in progress. Because ProcessTasks clears
        /// _startThread when it finishes, a later call runs every task again.
        /// </summary>
        public static void Start()
        {
            if (_startThread != null)
            {
                return;
            }
            
            _startThread = new System.Threading.Thread(ProcessTasks);
            _startThread.Name = "ProcessTaskThread";
            _startThread.Start();
        }

        public static void Shutdown()
        {
            _isAlive = false;

            if (_startThread != null)
            {
                try
                {
                    // Waits at most one second. If a task is still running, the thread keeps going
                    // until that task returns and then stops at the next alive check.
                    _startThread.Join(1000);
                }
                catch
                {
                    // Don't care
                }
            }
        }

        #endregion Public methods

        #region Private methods

        private static void ProcessTasks()
        {
            DateTime startTime = DateTime.UtcNow;

            foreach (CStartupTask task in _startupTasks)
            {
                if (!_isAlive)
                {
                    // If we have aborted... give up
                    Logger.Log("Startup manager task processing aborted", ELogLevel.Info);
                    return;
                }

                task.Execute();
            }

            DateTime endTime = DateTime.UtcNow;
            Double duration = endTime.Subtract(startTime).TotalSeconds;
            Logger.Log("Startup completed in {0} seconds", ELogLevel.Info, duration.ToString());

            // The field is cleared before the event is raised, so a Started handler can call Start
            // again.
            _startThread = null;

            // Copying the delegate to a local guards against a subscriber removing itself between
            // the null check and the call.
            EventHandler handler = Started;
            if (handler != null)
            {
                handler(null, null);
            }
        }

        private static Boolean CheckFirewall()
        {
           return CUtility.AddFirewallException();
        }

        private static Boolean CheckGameDatabase()
        {
            // The && chain short-circuits: if the game database fails, the category and
            // notification databases are not initialized.
            return CGameDatabase.Instance.Initialize() && CCategoryDatabase.Instance.Initialize() &&
                CNotificationDatabase.Instance.Initialize();
        }

        private static Boolean CheckCore()
        {
            return CCoreManager.Initialize();
        }

        private static Boolean CheckAddOnDatabase()
        {
            return CAddOnDatabase.Instance.Initialize();
        }

        private static Boolean CheckGameInstances()
        {
            return CGameInstanceDatabase.Instance.Initialize();
        }

        /// <summary>
        /// Fetches a test page from the service. Success requires the response body to contain the
        /// expected marker text; any other body or any exception is logged and yields false.
        /// </summary>
        private static Boolean CheckConnection()
        {
            try
            {
                HttpWebRequest request = CHttpUtility.GetHttpWebRequest(CClientServiceConstants.GetServiceUrl("ClientConnectionTest.html"));
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (StreamReader readStream = new StreamReader(response.GetResponseStream()))
                    {
                        String data = readStream.ReadToEnd();
                        if (data.Contains("Client Connection Test Success"))
                        {
                            return true;
                        }
                        else
                        {
                            Logger.Log("Task 'Connection' returned an invalid response: {0}", ELogLevel.Error, data);
                            return false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log("Task 'Connection' exception: {0}", ELogLevel.Error, e.CompleteDetails());
                return false;
            }
        }

        #endregion Private methods

        #endregion Methods
    }
}
