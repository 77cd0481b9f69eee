namespace VimApi {
    using System.Diagnostics;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:vim25")]
    public class VirtualMachineVideoCard : VirtualDevice {
        
        private long videoRamSizeInKBField;
        
        private bool videoRamSizeInKBFieldSpecified;
        
        /// <remarks/>
        public long videoRamSizeInKB {
            get {
                return this.videoRamSizeInKBField;
            }
            set {
                this.videoRamSizeInKBField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool videoRamSizeInKBSpecified {
            get {
                return this.videoRamSizeInKBFieldSpecified;
            }
            set {
                this.videoRamSizeInKBFieldSpecified = value;
            }
        }
    }
}
