namespace VimApi {
    using System.Diagnostics;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:vim25")]
    public class VirtualDisk : VirtualDevice {
        
        private long capacityInKBField;
        
        private long capacityInBytesField;
        
        private bool capacityInBytesFieldSpecified;
        
        /// <remarks/>
        public long capacityInKB {
            get {
                return this.capacityInKBField;
            }
            set {
                this.capacityInKBField = value;
            }
        }
        
        /// <remarks/>
        public long capacityInBytes {
            get {
                return this.capacityInBytesField;
            }
            set {
                this.capacityInBytesField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool capacityInBytesSpecified {
            get {
                return this.capacityInBytesFieldSpecified;
            }
            set {
                this.capacityInBytesFieldSpecified = value;
            }
        }
    }
}
