using System;
using System.Diagnostics;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Web.Services.Protocols;
using System.Web.Services;
using System.Xml;
namespace SpbmProxyService {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:vim25")]
    public class VirtualDiskSeSparseBackingInfo : VirtualDeviceFileBackingInfo {
        private string diskModeField;
        
        private bool writeThroughField;
        
        private bool writeThroughFieldSpecified;
        
        private string uuidField;
        
        private string contentIdField;
        
        private string changeIdField;
        
        private VirtualDiskSeSparseBackingInfo parentField;
        
        private string deltaDiskFormatField;
        
        private bool digestEnabledField;
        
        private bool digestEnabledFieldSpecified;
        
        private int grainSizeField;
        
        private bool grainSizeFieldSpecified;
        
        private CryptoKeyId keyIdField;
        
        /// <remarks/>
        public string diskMode {
            get {
                return this.diskModeField;
            }
            set {
                this.diskModeField = value;
            }
        }
        
        /// <remarks/>
        public bool writeThrough {
            get {
                return this.writeThroughField;
            }
            set {
                this.writeThroughField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool writeThroughSpecified {
            get {
                return this.writeThroughFieldSpecified;
            }
            set {
                this.writeThroughFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public string uuid {
            get {
                return this.uuidField;
            }
            set {
                this.uuidField = value;
            }
        }
        
        /// <remarks/>
        public string contentId {
            get {
                return this.contentIdField;
            }
            set {
                this.contentIdField = value;
            }
        }
        
        /// <remarks/>
        public string changeId {
            get {
                return this.changeIdField;
            }
            set {
                this.changeIdField = value;
            }
        }
        
        /// <remarks/>
        public VirtualDiskSeSparseBackingInfo parent {
            get {
                return this.parentField;
            }
            set {
                this.parentField = value;
            }
        }
        
        /// <remarks/>
        public string deltaDiskFormat {
            get {
                return this.deltaDiskFormatField;
            }
            set {
                this.deltaDiskFormatField = value;
            }
        }
        
        /// <remarks/>
        public bool digestEnabled {
            get {
                return this.digestEnabledField;
            }
            set {
                this.digestEnabledField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool digestEnabledSpecified {
            get {
                return this.digestEnabledFieldSpecified;
            }
            set {
                this.digestEnabledFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public int grainSize {
            get {
                return this.grainSizeField;
            }
            set {
                this.grainSizeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool grainSizeSpecified {
            get {
                return this.grainSizeFieldSpecified;
            }
            set {
                this.grainSizeFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public CryptoKeyId keyId {
            get {
                return this.keyIdField;
            }
            set {
                this.keyIdField = value;
            }
        }
    }
}
