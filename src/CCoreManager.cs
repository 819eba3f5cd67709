/*
 * Runs the client's start-up, online transition and shutdown as shared static state. Initialize
 * starts memory management and usage profiles, then subscribes to the service proxy's connect and
 * disconnect events. On connect it loads game instances, starts the installer, collects a hardware
 * report and switches to ONLINE. On disconnect it calls Shutdown(false). Every state change goes
 * through ChangeState, and SaveToDisk runs the database saves under a lock.
 */
using System;
using System.Windows;
using Dratavo.FenlaLia.Enumerations;

namespace Dratavo.FenlaLia.Common
{
    public static class CCoreManager
    {
        //Events
        public static event EventHandler<CEventArgs<EClientState>> StateChanged;

        //Property Accessors
        public static EClientState State { get; set; }
        public static Boolean IsInitialized { get; set; }

        private static void CServiceProxy_Login(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// State is assigned before the event is raised, so handlers that read CCoreManager.State
        /// already see the new value; the event sender is always null.
        /// </summary>
        public static void ChangeState(EClientState state)
        {
            State = state;

            if (CCoreManager.StateChanged != null)
                CCoreManager.StateChanged(null, new CEventArgs<EClientState>(state));
        }

        public static bool Initialize()
        {
            // Repeated calls return at once, so the proxy handlers are subscribed a single time
            // and connect or disconnect work does not run twice.
            if (IsInitialized) return true;

            CMemoryManagement.Start();
            CUsageProfileManager.Initialize();

            CServiceProxy.Instance.ServiceConnected += Instance_ServiceConnected;
            CServiceProxy.Instance.ServiceDisconnected += CServiceProxy_ServiceDisconnected;

            IsInitialized = true;
            return IsInitialized;
        }

        private static void Instance_ServiceConnected(object sender, EventArgs e)
        {
            CGameInstanceDatabase.Instance.InitializeInstances();
            CInstallManager.Instance.Start();
            CHardwareProfileManager.CollectHardwareReport();
            ChangeState(EClientState.ONLINE);
        }

        private static void CServiceProxy_ServiceDisconnected(object sender, CEventArgs<bool, string> e)
        {
            Shutdown(false);
        }

        private static Object _saveDataLock = new object();

        public static void SaveToDisk(bool appIsExiting)
        {
            // Before Initialize nothing is saved.
            if (IsInitialized == false)
                return;

            // The lock keeps two concurrent calls from writing the same database files at once.
            lock (_saveDataLock)
            {
                // The add-on database is written only on exit; the other four databases are
                // written on every call.
                if (appIsExiting)
                    CAddOnDatabase.Instance.SaveToDisk();

                CGameInstanceDatabase.Instance.SaveToDisk();
                CCategoryDatabase.Instance.SaveToDisk();
                CGameDatabase.Instance.SaveToDisk();
                CNotificationDatabase.Instance.SaveToDisk();
            }
        }

        public static void Shutdown(bool appExiting)
        {
            // wasOnline must be read before ChangeState overwrites State. If State is already
            // LOCAL and appExiting is false, only ResetCache runs, so a repeated disconnect does
            // not shut the services down again.
            bool wasOnline = State != EClientState.LOCAL;
            ChangeState(EClientState.LOCAL);

            if (appExiting || wasOnline)
            {
                CStartupManager.Shutdown();
                CGameInstanceDatabase.Instance.Shutdown();
                CInstallManager.Instance.Shutdown();
                CServiceProxy.Instance.Shutdown();

                if (appExiting)
                {
                    CMemoryManagement.Stop ();
                    CUtility.Cleanup();
                }

            }

            // The sync cache is reset on every path, whether or not the services were shut down.
            CSyncManager.Instance.ResetCache();
        }
    }
}
