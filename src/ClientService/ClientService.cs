using System;
using System.Collections.Generic;

namespace Dratavo.FenlaLia.Common.ClientService {
    
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://clientservice.example/", ConfigurationName="ClientService.CClientService")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public interface CClientService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientService/GetCurrentSession", ReplyAction="http://clientservice.example/CClientService/GetCurrentSessionResponse")]
        Dratavo.ClientService.Models.CSession GetCurrentSession();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientService/SaveHardwareProfile", ReplyAction="http://clientservice.example/CClientService/SaveHardwareProfileResponse")]
        bool SaveHardwareProfile(Dratavo.ClientService.Models.CHardwareProfile profile);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientService/SaveUsageProfile", ReplyAction="http://clientservice.example/CClientService/SaveUsageProfileResponse")]
        bool SaveUsageProfile(Dratavo.ClientService.Models.CUsageProfile profile);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientService/GetAddOn", ReplyAction="http://clientservice.example/CClientService/GetAddOnResponse")]
        Dratavo.AddOns.CAddOn GetAddOn(int id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientService/GetRepositoryMatchFromSlug", ReplyAction="http://clientservice.example/CClientService/GetRepositoryMatchFromSlugResponse")]
        Dratavo.AddOns.CRepositoryMatch GetRepositoryMatchFromSlug(string gameSlug, string addonSlug);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientService/GetChangeLog", ReplyAction="http://clientservice.example/CClientService/GetChangeLogResponse")]
        string GetChangeLog(int addonID, int fileID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientService/GetAddOnDescription", ReplyAction="http://clientservice.example/CClientService/GetAddOnDescriptionResponse")]
        string GetAddOnDescription(int id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientService/GetAddOnFile", ReplyAction="http://clientservice.example/CClientService/GetAddOnFileResponse")]
        Dratavo.AddOns.CAddOnFile GetAddOnFile(int addonID, int fileID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientService/GetAddOns", ReplyAction="http://clientservice.example/CClientService/GetAddOnsResponse")]
        List<Dratavo.AddOns.CAddOn> GetAddOns(List<int> ids);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientService/GetFingerprintMatches", ReplyAction="http://clientservice.example/CClientService/GetFingerprintMatchesResponse")]
        Dratavo.AddOns.CFingerprintMatchResult GetFingerprintMatches(List<long> fingerprints);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientService/GetFuzzyMatches", ReplyAction="http://clientservice.example/CClientService/GetFuzzyMatchesResponse")]
        List<Dratavo.AddOns.CFuzzyMatch> GetFuzzyMatches(int gameID, List<Dratavo.AddOns.CFolderFingerprint> folderFingerprints);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientService/GetDownloadToken", ReplyAction="http://clientservice.example/CClientService/GetDownloadTokenResponse")]
        Dratavo.AddOns.CDownloadToken GetDownloadToken(int fileID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientService/GetSecureDownloadToken", ReplyAction="http://clientservice.example/CClientService/GetSecureDownloadTokenResponse")]
        Dratavo.AddOns.CDownloadToken GetSecureDownloadToken(int fileID, int userID, bool hasPremium, int subscriptionToken);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientService/GetNotifications", ReplyAction="http://clientservice.example/CClientService/GetNotificationsResponse")]
        List<Dratavo.ClientService.Models.CNotification> GetNotifications(int notificationID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientService/GetActiveCampaign", ReplyAction="http://clientservice.example/CClientService/GetActiveCampaignResponse")]
        Dratavo.ClientService.Models.CCampaign GetActiveCampaign();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientService/GetThemePackHash", ReplyAction="http://clientservice.example/CClientService/GetThemePackHashResponse")]
        string GetThemePackHash();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientService/GetSyncProfile", ReplyAction="http://clientservice.example/CClientService/GetSyncProfileResponse")]
        Dratavo.ClientService.Models.CServiceResponse<List<Dratavo.ClientService.Models.CSyncedGameInstance>> GetSyncProfile();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientService/CreateSyncGroup", ReplyAction="http://clientservice.example/CClientService/CreateSyncGroupResponse")]
        Dratavo.ClientService.Models.CServiceResponse<Dratavo.ClientService.Models.CSyncedGameInstance> CreateSyncGroup(string instanceName, int gameID, string computerName, string instanceGUID, string instanceLabel);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientService/JoinSyncGroup", ReplyAction="http://clientservice.example/CClientService/JoinSyncGroupResponse")]
        Dratavo.ClientService.Models.CServiceResponse JoinSyncGroup(int instanceID, string computerName, string instanceGUID, string instanceLabel);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientService/LeaveSyncGroup", ReplyAction="http://clientservice.example/CClientService/LeaveSyncGroupResponse")]
        Dratavo.ClientService.Models.CServiceResponse LeaveSyncGroup(int instanceID, int computerID, string instanceGUID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientService/SaveSyncSnapshot", ReplyAction="http://clientservice.example/CClientService/SaveSyncSnapshotResponse")]
        Dratavo.ClientService.Models.CServiceResponse SaveSyncSnapshot(int instanceID, List<Dratavo.ClientService.Models.CSyncedAddon> syncedAddons);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientService/SaveSyncTransactions", ReplyAction="http://clientservice.example/CClientService/SaveSyncTransactionsResponse")]
        Dratavo.ClientService.Models.CServiceResponse SaveSyncTransactions(int instanceID, List<Dratavo.ClientService.Models.CSyncTransaction> transactions);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientService/GetAddOnDump", ReplyAction="http://clientservice.example/CClientService/GetAddOnDumpResponse")]
        System.IO.Stream GetAddOnDump(int id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientService/GetClientServiceStatistics", ReplyAction="http://clientservice.example/CClientService/GetClientServiceStatisticsResponse")]
        ClientServiceStatistics GetClientServiceStatistics();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientService/ResetAllAddonCache", ReplyAction="http://clientservice.example/CClientService/ResetAllAddonCacheResponse")]
        string ResetAllAddonCache();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientService/ResetSingleAddonCache", ReplyAction="http://clientservice.example/CClientService/ResetSingleAddonCacheResponse")]
        string ResetSingleAddonCache(int id);
    }

    /// <remarks/>
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://clientservice.example/")]
    public partial class ClientServiceStatistics {
        
        private int currentUsersField;
        
        private int successfulEventCountField;
        
        private int failedEventCountField;
        
        private int activeEventCountField;
        
        private int activeUserCountField;

        /// <remarks/>
        public int CurrentUsers {
            get {
                return this.currentUsersField;
            }
            set {
                this.currentUsersField = value;
            }
        }
        
        /// <remarks/>
        public int SuccessfulEventCount {
            get {
                return this.successfulEventCountField;
            }
            set {
                this.successfulEventCountField = value;
            }
        }
        
        /// <remarks/>
        public int FailedEventCount {
            get {
                return this.failedEventCountField;
            }
            set {
                this.failedEventCountField = value;
            }
        }
        
        /// <remarks/>
        public int ActiveEventCount {
            get {
                return this.activeEventCountField;
            }
            set {
                this.activeEventCountField = value;
            }
        }

        /// <remarks/>
        public int ActiveUserCount {
            get {
                return this.activeUserCountField;
            }
            set {
                this.activeUserCountField = value;
            }
        }
    }
}
