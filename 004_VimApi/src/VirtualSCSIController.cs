namespace VimApi {
    using System.Diagnostics;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:vim25")]
    public class VirtualSCSIController : VirtualController {
        
        private bool hotAddRemoveField;
        
        private bool hotAddRemoveFieldSpecified;
        
        private string sharedBusField;
        
        private int scsiCtlrUnitNumberField;
        
        private bool scsiCtlrUnitNumberFieldSpecified;
        
        /// <remarks/>
        public bool hotAddRemove {
            get {
                return this.hotAddRemoveField;
            }
            set {
                this.hotAddRemoveField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool hotAddRemoveSpecified {
            get {
                return this.hotAddRemoveFieldSpecified;
            }
            set {
                this.hotAddRemoveFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public string sharedBus {
            get {
                return this.sharedBusField;
            }
            set {
                this.sharedBusField = value;
            }
        }
        
        /// <remarks/>
        public int scsiCtlrUnitNumber {
            get {
                return this.scsiCtlrUnitNumberField;
            }
            set {
                this.scsiCtlrUnitNumberField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool scsiCtlrUnitNumberSpecified {
            get {
                return this.scsiCtlrUnitNumberFieldSpecified;
            }
            set {
                this.scsiCtlrUnitNumberFieldSpecified = value;
            }
        }
    }
}
