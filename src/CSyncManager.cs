/*
 * Keeps a cached copy of the sync profile (the list of synced game instances) fetched from the
 * client service through the shared service proxy, and wraps the service's sync-group calls.
 * SyncedGameInstances loads the cache on first read. UpdateCache refreshes it at most once per ten
 * seconds unless forced, and records this machine's computer id from the returned data.
 * Non-premium accounts get no cache at all. The group, snapshot and transaction methods pass
 * straight through to the proxy and log exceptions; most of them also turn an exception into an
 * Exception-status response.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Dratavo.ClientService.Models;
using System.ServiceModel;
using System.ServiceModel.Activation;

using Dratavo.FenlaLia.Common.ClientService;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;

using System.Windows.Markup;

namespace Dratavo.FenlaLia.Common
{
    public class CSyncManager : BaseSingleton<CSyncManager>
    {
        /// <summary>
        /// MinValue means never fetched, so the first non-forced UpdateCache always passes the
        /// ten-second check.
        /// </summary>
        [NonSerialized()]
        DateTime mCacheDate = DateTime.MinValue;
        /// <summary>
        /// Null when not yet loaded, after ResetCache, or for a non-premium account.
        /// </summary>
        List<CSyncedGameInstance> mSyncedGameInstances;
        /// <summary>
        /// Zero until a successful fetch finds this machine; a later fetch that does not find it
        /// keeps the old value.
        /// </summary>
        int mComputerID;
        /// <summary>
        /// Captures nothing, so one delegate is built once and shared by every UpdateCache call.
        /// </summary>
        static CServiceProxy.CallDelegate<CServiceResponse<List<CSyncedGameInstance>>> cachedCall = delegate(CClientServiceClient svc)
                                                                                                         {
                                                                                                             return svc.GetSyncProfile();
                                                                                                         };

        public CSyncManager()
        {
            
        }

        public List<CSyncedGameInstance> SyncedGameInstances
        {
            get
            {
                // A first read always forces a fetch, ignoring the ten-second window.
                if (mSyncedGameInstances == null)
                    UpdateCache(true);

                // Callers always get a list back; an empty one stands for no sync data, not an
                // error, and is not kept, so the next read asks the service again.
                return mSyncedGameInstances ?? new List<CSyncedGameInstance>();
            }
        }
        /// <summary>
        /// Clearing both fields makes the next SyncedGameInstances read fetch again, and keeps a
        /// non-forced UpdateCache from skipping.
        /// </summary>
        public void ResetCache()
        {
            mSyncedGameInstances = null;
            mCacheDate = DateTime.MinValue;
        }
        public void UpdateCache(bool forceUpdate)
        {
            // For non-premium accounts the cache is emptied without asking the service, and
            // mCacheDate is left as it was.
            if (!BaseSingleton<CServiceProxy>.Instance.IsPremium)
            {
                mSyncedGameInstances = null;
                return;
            }

            if (!forceUpdate)
            {
                // If the last successful fetch was 4 seconds ago this returns; at 10 seconds or
                // more it fetches again. A failed fetch does not move mCacheDate, so it is retried
                // on the next call.
                if (DateTime.UtcNow.Subtract(mCacheDate).TotalSeconds < 10)
                    return;
            }

            try
            {
                var response = CServiceProxy.Instance.TryCall(cachedCall);

                // Any other status keeps the previous list and timestamp.
                if (response.Status == EServiceResponseStatus.Success)
                {
                    mSyncedGameInstances = response.Value;
                    mCacheDate = DateTime.UtcNow;

                    // Store our ComputerID if its valid
                    var self = mSyncedGameInstances.Where(p => p.Computers.Exists(q => q.ComputerName == Environment.MachineName)).Select(p => p.Computers.FirstOrDefault(q => q.ComputerName == Environment.MachineName)).FirstOrDefault();
                    // Matches Environment.MachineName across all instances and keeps the first
                    // computer found.
                    if (self != null)
                        mComputerID = self.ComputerID;
                }
            }
            catch (Exception ex)
            {
                // Only logged: the caller sees no error, and SyncedGameInstances falls back to an
                // empty list if nothing was cached.
                Logger.Log("SyncManager - UpdateCache failed! Details: {0}", Dratavo.ELogLevel.Error, ex.CompleteDetails());
            }
        }

        public int ComputerID
        {
            get
            {
                return mComputerID;
            }
        }
        /// <summary>
        /// Both lookups read SyncedGameInstances, so they may trigger a forced fetch, and for a
        /// non-premium account they see an empty list.
        /// </summary>
        public List<CSyncedGameInstance> GetSyncedGameInstancesByGame(int gameID)
        {
            return SyncedGameInstances.Where(p => p.GameID == gameID).ToList();
        }
        public CSyncedGameInstance GetSyncedGameInstance(int id)
        {
            return SyncedGameInstances.FirstOrDefault(p => p.InstanceID == id);
        }

        /// <summary>
        /// Returns the proxy's response, or an Exception-status response carrying the exception's
        /// message. The cache is not touched, so SyncedGameInstances will not show the new group
        /// until it is reset or refreshed.
        /// </summary>
        public CServiceResponse<CSyncedGameInstance> CreateGroup(string instanceName, int gameID, string computerName, string instanceGUID, string instanceLabel)
        {
            CServiceResponse<CSyncedGameInstance> result = null;

            try
            {
                result = CServiceProxy.Instance.TryCall<CServiceResponse<CSyncedGameInstance>>(delegate(CClientServiceClient svc)
                {
                    return svc.CreateSyncGroup(instanceName, gameID, computerName, instanceGUID, instanceLabel);
                });
            }
            catch (Exception ex)
            {
                Logger.Log("CSyncManager - CreateGroup failed. Exception: {0}", Dratavo.ELogLevel.Error, ex.CompleteDetails());
                return new CServiceResponse<CSyncedGameInstance>(EServiceResponseStatus.Exception, ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Unlike the other wrappers, an exception here is only logged and the method returns null,
        /// so callers must check for null.
        /// </summary>
        public CServiceResponse JoinGroup(int instanceID, string computerName, string instanceGUID, string instanceLabel)
        {
            CServiceResponse result = null;

            try
            {
                result = CServiceProxy.Instance.TryCall<CServiceResponse>(delegate(CClientServiceClient svc)
                {
                    return svc.JoinSyncGroup(instanceID, computerName, instanceGUID, instanceLabel);
                });
            }
            catch (Exception ex)
            {
                Logger.Log("CSyncManager - JoinGroup failed. Exception: {0}", Dratavo.ELogLevel.Error, ex.CompleteDetails());
            }

            return result;
        }

        public CServiceResponse SaveSnapshot(int instanceID, CObservableAddOnList addons)
        {
                // Built before the try, so a null list or an add-on without an InstalledFile
                // throws to the caller instead of becoming an Exception response.
                List<CSyncedAddon> syncedAddons = addons.Select(m => new CSyncedAddon() { AddonID = m.Id, FileID = m.InstalledFile.Id }).ToList();

                try
                {
                    return CServiceProxy.Instance.TryCall<CServiceResponse>(delegate(CClientServiceClient svc)
                    {
                        return svc.SaveSyncSnapshot(instanceID, syncedAddons);
                    });
                }
                catch (Exception ex)
                {
                    Logger.Log("SyncManager - SaveSnapshot failed! Details: {0}", Dratavo.ELogLevel.Error, ex.CompleteDetails());
                    return new CServiceResponse(EServiceResponseStatus.Exception, ex.Message);
                }            
        }

        /// <summary>
        /// Sends the transactions as given; an exception becomes an Exception-status response with
        /// its message.
        /// </summary>
        public CServiceResponse SaveTransactions(int instanceID, List<CSyncTransaction> transactions)
        {
            try
            {

                return CServiceProxy.Instance.TryCall<CServiceResponse>(delegate(CClientServiceClient svc)
                {
                    return svc.SaveSyncTransactions(instanceID, transactions);
                });
            }
            catch (Exception ex)
            {
                Logger.Log("SyncManager - SaveTransactions failed! Details: {0}", Dratavo.ELogLevel.Error, ex.CompleteDetails());
                return new CServiceResponse(EServiceResponseStatus.Exception, ex.Message);
            }
        }

        /// <summary>
        /// Identifies the member by computer id and instance GUID; as with the other writes, the
        /// cached profile is not updated afterwards.
        /// </summary>
        public CServiceResponse LeaveGroup(int instanceID, int computerID, string instanceGUID)
        {
            try
            {
                return CServiceProxy.Instance.TryCall<CServiceResponse>(delegate(CClientServiceClient svc)
                {
                    return svc.LeaveSyncGroup(instanceID, computerID, instanceGUID);
                });
            }
            catch (Exception ex)
            {
                Logger.Log("SyncManager - LeaveGroup failed! Details: {0}", Dratavo.ELogLevel.Error, ex.CompleteDetails());
                return new CServiceResponse(EServiceResponseStatus.Exception, ex.Message);
            }
        }
    }
}
