namespace Dratavo.FenlaLia.Common.ClientService {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ClientServiceStatistics", Namespace="http://schemas.datacontract.org/2004/07/Dratavo.ClientService.AdminModels")]
    [System.SerializableAttribute()]
    public partial class ClientServiceStatistics : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int NonPremiumUsersField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int PremiumUsersField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Collections.Generic.Dictionary<System.TimeSpan, int> RecentSessionTotalsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int TotalSessionsField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int NonPremiumUsers {
            get {
                return this.NonPremiumUsersField;
            }
            set {
                if ((this.NonPremiumUsersField.Equals(value) != true)) {
                    this.NonPremiumUsersField = value;
                    this.RaisePropertyChanged("NonPremiumUsers");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int PremiumUsers {
            get {
                return this.PremiumUsersField;
            }
            set {
                if ((this.PremiumUsersField.Equals(value) != true)) {
                    this.PremiumUsersField = value;
                    this.RaisePropertyChanged("PremiumUsers");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.Dictionary<System.TimeSpan, int> RecentSessionTotals {
            get {
                return this.RecentSessionTotalsField;
            }
            set {
                if ((object.ReferenceEquals(this.RecentSessionTotalsField, value) != true)) {
                    this.RecentSessionTotalsField = value;
                    this.RaisePropertyChanged("RecentSessionTotals");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int TotalSessions {
            get {
                return this.TotalSessionsField;
            }
            set {
                if ((this.TotalSessionsField.Equals(value) != true)) {
                    this.TotalSessionsField = value;
                    this.RaisePropertyChanged("TotalSessions");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
