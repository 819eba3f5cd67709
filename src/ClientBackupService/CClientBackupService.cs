namespace Dratavo.FenlaLia.Common.ClientBackupService {
    using System;
    using System.ServiceModel;
    using System.IO;
    using Dratavo.FenlaLia.Common.ClientBackupService;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="ClientBackupService.CClientBackupService")]
    public interface CClientBackupService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://clientservice.example/CClientService/SaveUserBackupRequest", ReplyAction="http://clientservice.example/CClientService/SaveUserBackupResponse")]
        void SaveUserBackup(Dratavo.FenlaLia.Common.ClientBackupService.CUserBackupMessage request);
    }
    
    [System.ServiceModel.MessageContractAttribute(WrapperName="CUserBackupMessage", WrapperNamespace="http://clientservice.example/", IsWrapped=true)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public partial class CUserBackupMessage {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://clientservice.example/")]
        public long Fingerprint;
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://clientservice.example/")]
        public int InstanceID;
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://clientservice.example/")]
        public int ScreenHeight;
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://clientservice.example/")]
        public int ScreenWidth;
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://clientservice.example/")]
        public string SessionID;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://clientservice.example/", Order=0)]
        public System.IO.Stream FileByteStream;
        
        public CUserBackupMessage() {
        }
        
        public CUserBackupMessage(long Fingerprint, int InstanceID, int ScreenHeight, int ScreenWidth, string SessionID, System.IO.Stream FileByteStream) {
            this.Fingerprint = Fingerprint;
            this.InstanceID = InstanceID;
            this.ScreenHeight = ScreenHeight;
            this.ScreenWidth = ScreenWidth;
            this.SessionID = SessionID;
            this.FileByteStream = FileByteStream;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public interface CClientBackupServiceChannel : CClientBackupService, System.ServiceModel.IClientChannel {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public partial class CClientBackupServiceClient : System.ServiceModel.ClientBase<CClientBackupService>, CClientBackupService {
        
        public CClientBackupServiceClient() {
        }
        
        public CClientBackupServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public CClientBackupServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public CClientBackupServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public CClientBackupServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        void CClientBackupService.SaveUserBackup(Dratavo.FenlaLia.Common.ClientBackupService.CUserBackupMessage request) {
            base.Channel.SaveUserBackup(request);
        }
        
        public void SaveUserBackup(long Fingerprint, int InstanceID, int ScreenHeight, int ScreenWidth, string SessionID, System.IO.Stream FileByteStream) {
            Dratavo.FenlaLia.Common.ClientBackupService.CUserBackupMessage inValue = new Dratavo.FenlaLia.Common.ClientBackupService.CUserBackupMessage();
            inValue.Fingerprint = Fingerprint;
            inValue.InstanceID = InstanceID;
            inValue.ScreenHeight = ScreenHeight;
            inValue.ScreenWidth = ScreenWidth;
            inValue.SessionID = SessionID;
            inValue.FileByteStream = FileByteStream;
            ((CClientBackupService)(this)).SaveUserBackup(inValue);
        }
    }
}
