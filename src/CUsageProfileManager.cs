/*
 * Sends an anonymous usage report each time the game instance database finishes an update check.
 * The report holds the client version, the OS name and the distinct IDs of add-ons installed
 * across all enabled game instances. Initialize must run first to subscribe to that event and
 * create the worker. Later events only queue work when the worker is idle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Dratavo.ClientService.Models;
using Dratavo.FenlaLia.Enumerations;

namespace Dratavo.FenlaLia.Common
{
    public static class CUsageProfileManager
    {
        #region Private static Members

        private static bool _isInitialized = false;

        private static BackgroundWorker _collectionWorker;

        #endregion Private static Members

        #region Methods

        #region Public methods

        public static void Initialize()
        {
            if (_isInitialized)
            {
                return;
            }

            // Because of the _isInitialized guard, the handler is attached at most once, so each
            // update check triggers at most one report.
            CGameInstanceDatabase.Instance.UpdateCheckCompleted += new EventHandler(Instance_UpdateCheckCompleted);

            _collectionWorker = new BackgroundWorker();
            _collectionWorker.DoWork += new DoWorkEventHandler(CollectionWorker_DoWork);

            _isInitialized = true;
        }

        #endregion Pbulic methods

        #region Private methods

        private static void CollectionWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            List<Int32> installedAddonIds = new List<int>();
            foreach (CGameInstance instance in CGameInstanceDatabase.Instance.EnabledGamesInstances)
            {
                installedAddonIds.AddRange(instance.InstalledAddOns.Select(p => p.Id));
            }

            CUsageProfile usageProfile = new CUsageProfile()
            {
                ClientVersion = CUtility.ApplicationVersion.ToString(),
                OperatingSystemVersion = CSystemInformationUtility.GetOperatingSystemName(),
                OperatingSystemPlatform = "Windows",
                InstalledAddons = installedAddonIds.Distinct().ToArray()
            };

            try
            {
                // Failures are only logged and the worker simply finishes, so a lost report is
                // sent again only after the next update check.
                CServiceProxy.Instance.TryCall<Boolean>((svc) => svc.SaveUsageProfile(usageProfile));
            }
            catch (Exception ex)
            {
                Logger.Log("CUsageProfileManager - Save Error! {0}", ELogLevel.Error, ex.CompleteDetails());
            }
        }

        #endregion Private methods

        #region Events

        static void Instance_UpdateCheckCompleted(object sender, EventArgs e)
        {
            // RunWorkerAsync throws when the worker is busy, so a completion event that arrives
            // during a running collection is dropped instead.
            if (_collectionWorker == null || _collectionWorker.IsBusy)
            {
                return;
            }

            _collectionWorker.RunWorkerAsync();
        }

        #endregion Events

        #endregion Methods
    }
}
