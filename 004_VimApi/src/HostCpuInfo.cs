namespace VimApi {
    using System.Diagnostics;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:vim25")]
    public class HostCpuInfo : DynamicData {
        
        private short numCpuPackagesField;
        
        private short numCpuCoresField;
        
        private short numCpuThreadsField;
        
        private long hzField;
        
        /// <remarks/>
        public short numCpuPackages {
            get {
                return this.numCpuPackagesField;
            }
            set {
                this.numCpuPackagesField = value;
            }
        }
        
        /// <remarks/>
        public short numCpuCores {
            get {
                return this.numCpuCoresField;
            }
            set {
                this.numCpuCoresField = value;
            }
        }
        
        /// <remarks/>
        public short numCpuThreads {
            get {
                return this.numCpuThreadsField;
            }
            set {
                this.numCpuThreadsField = value;
            }
        }
        
        /// <remarks/>
        public long hz {
            get {
                return this.hzField;
            }
            set {
                this.hzField = value;
            }
        }
    }
}
