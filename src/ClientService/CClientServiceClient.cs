using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Dratavo.AddOns;
using Dratavo.ClientService.Models;

namespace Dratavo.FenlaLia.Common.ClientService
{
    [System.Diagnostics.DebuggerStepThrough]
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "3.0.0.0")]
    public class CClientServiceClient : ClientBase<CClientService>, CClientService
    {
        public CClientServiceClient()
        {
        }

        public CClientServiceClient(string endpointConfigurationName)
            : base(endpointConfigurationName)
        {
        }

        public CClientServiceClient(string endpointConfigurationName, string remoteAddress)
            : base(endpointConfigurationName, remoteAddress)
        {
        }

        public CClientServiceClient(string endpointConfigurationName, EndpointAddress remoteAddress)
            : base(endpointConfigurationName, remoteAddress)
        {
        }

        public CClientServiceClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public CSession GetCurrentSession()
        {
            return Channel.GetCurrentSession();
        }

        public bool SaveHardwareProfile(CHardwareProfile profile)
        {
            return Channel.SaveHardwareProfile(profile);
        }

        public bool SaveUsageProfile(CUsageProfile profile)
        {
            return Channel.SaveUsageProfile(profile);
        }

        public CAddOn GetAddOn(int id)
        {
            return Channel.GetAddOn(id);
        }

        public CRepositoryMatch GetRepositoryMatchFromSlug(string gameSlug, string addonSlug)
        {
            return Channel.GetRepositoryMatchFromSlug(gameSlug, addonSlug);
        }

        public string GetChangeLog(int addonID, int fileID)
        {
            return Channel.GetChangeLog(addonID, fileID);
        }

        public string GetAddOnDescription(int id)
        {
            return Channel.GetAddOnDescription(id);
        }

        public CAddOnFile GetAddOnFile(int addonID, int fileID)
        {
            return Channel.GetAddOnFile(addonID, fileID);
        }

        public List<CAddOn> GetAddOns(List<int> ids)
        {
            return Channel.GetAddOns(ids);
        }

        public CFingerprintMatchResult GetFingerprintMatches(List<long> fingerprints)
        {
            return Channel.GetFingerprintMatches(fingerprints);
        }

        public List<CFuzzyMatch> GetFuzzyMatches(int gameID, List<CFolderFingerprint> folderFingerprints)
        {
            return Channel.GetFuzzyMatches(gameID, folderFingerprints);
        }

        public CDownloadToken GetDownloadToken(int fileID)
        {
            return Channel.GetDownloadToken(fileID);
        }

        public CDownloadToken GetSecureDownloadToken(int fileID, int userID, bool hasPremium, int subscriptionToken)
        {
            return Channel.GetSecureDownloadToken(fileID, userID, hasPremium, subscriptionToken);
        }

        public List<CNotification> GetNotifications(int notificationID)
        {
            return Channel.GetNotifications(notificationID);
        }

        public CCampaign GetActiveCampaign()
        {
            return Channel.GetActiveCampaign();
        }

        public string GetThemePackHash()
        {
            return Channel.GetThemePackHash();
        }

        public CServiceResponse<List<CSyncedGameInstance>> GetSyncProfile()
        {
            return Channel.GetSyncProfile();
        }

        public CServiceResponse<CSyncedGameInstance> CreateSyncGroup(string instanceName, int gameID, string computerName, string instanceGUID, string instanceLabel)
        {
            return Channel.CreateSyncGroup(instanceName, gameID, computerName, instanceGUID, instanceLabel);
        }

        public CServiceResponse JoinSyncGroup(int instanceID, string computerName, string instanceGUID, string instanceLabel)
        {
            return Channel.JoinSyncGroup(instanceID, computerName, instanceGUID, instanceLabel);
        }

        public CServiceResponse LeaveSyncGroup(int instanceID, int computerID, string instanceGUID)
        {
            return Channel.LeaveSyncGroup(instanceID, computerID, instanceGUID);
        }

        public CServiceResponse SaveSyncSnapshot(int instanceID, List<CSyncedAddon> syncedAddons)
        {
            return Channel.SaveSyncSnapshot(instanceID, syncedAddons);
        }

        public CServiceResponse SaveSyncTransactions(int instanceID, List<CSyncTransaction> transactions)
        {
            return Channel.SaveSyncTransactions(instanceID, transactions);
        }

        public Stream GetAddOnDump(int id)
        {
            return Channel.GetAddOnDump(id);
        }

        public ClientServiceStatistics GetClientServiceStatistics()
        {
            return Channel.GetClientServiceStatistics();
        }

        public string ResetAllAddonCache()
        {
            return Channel.ResetAllAddonCache();
        }

        public string ResetSingleAddonCache(int id)
        {
            return Channel.ResetSingleAddonCache(id);
        }
    }
}
