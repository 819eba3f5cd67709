/*
 * XML-serializable message that carries five string values in the service namespace; each property
 * only reads and writes its backing field.
 */
namespace Dratavo.FenlaLia.Common.ClientBackupService {
    
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://clientservice.example/")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://clientservice.example/", IsNullable=false)]
    public partial class CUserBackupMessage {
        
        private string tokenField;
        
        private string nameField;
        
        private string descriptionField;
        
        /// <summary>
        /// Permanent is stored as a string, not a bool, so it is serialized exactly as set.
        /// </summary>
        private string permanentField;
        
        /// <summary>
        /// BackupData is a plain string, so any payload must already be text when it is assigned.
        /// </summary>
        private string backupDataField;
        
        /// <remarks/>
        public string Token {
            get {
                return this.tokenField;
            }
            set {
                this.tokenField = value;
            }
        }
        
        /// <remarks/>
        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        /// <remarks/>
        public string Description {
            get {
                return this.descriptionField;
            }
            set {
                this.descriptionField = value;
            }
        }
        
        /// <remarks/>
        public string Permanent {
            get {
                return this.permanentField;
            }
            set {
                this.permanentField = value;
            }
        }
        
        /// <remarks/>
        public string BackupData {
            get {
                return this.backupDataField;
            }
            set {
                this.backupDataField = value;
            }
        }
    }
}
