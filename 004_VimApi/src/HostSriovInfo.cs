namespace VimApi {
    using System.Diagnostics;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:vim25")]
    public class HostSriovInfo : HostPciPassthruInfo {
        
        private bool sriovEnabledField;
        
        private bool sriovCapableField;
        
        private bool sriovActiveField;
        
        private int numVirtualFunctionRequestedField;
        
        private int numVirtualFunctionField;
        
        private int maxVirtualFunctionSupportedField;
        
        /// <remarks/>
        public bool sriovEnabled {
            get {
                return this.sriovEnabledField;
            }
            set {
                this.sriovEnabledField = value;
            }
        }
        
        /// <remarks/>
        public bool sriovCapable {
            get {
                return this.sriovCapableField;
            }
            set {
                this.sriovCapableField = value;
            }
        }
        
        /// <remarks/>
        public bool sriovActive {
            get {
                return this.sriovActiveField;
            }
            set {
                this.sriovActiveField = value;
            }
        }
        
        /// <remarks/>
        public int numVirtualFunctionRequested {
            get {
                return this.numVirtualFunctionRequestedField;
            }
            set {
                this.numVirtualFunctionRequestedField = value;
            }
        }
        
        /// <remarks/>
        public int numVirtualFunction {
            get {
                return this.numVirtualFunctionField;
            }
            set {
                this.numVirtualFunctionField = value;
            }
        }
        
        /// <remarks/>
        public int maxVirtualFunctionSupported {
            get {
                return this.maxVirtualFunctionSupportedField;
            }
            set {
                this.maxVirtualFunctionSupportedField = value;
            }
        }
    }
}
