namespace SpbmProxyService {
    [System.Serializable()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:vim25")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
    public class StoragePlacementAction : ClusterAction {
        
        private ManagedObjectReference vmField;
        
        private VirtualMachineRelocateSpec relocateSpecField;
        
        private ManagedObjectReference destinationField;
        
        private float spaceUtilBeforeField;
        
        private bool spaceUtilBeforeFieldSpecified;
        
        private float spaceDemandBeforeField;
        
        private bool spaceDemandBeforeFieldSpecified;
        
        private float spaceUtilAfterField;
        
        private bool spaceUtilAfterFieldSpecified;
        
        private float spaceDemandAfterField;
        
        private bool spaceDemandAfterFieldSpecified;
        
        private float ioLatencyBeforeField;
        
        private bool ioLatencyBeforeFieldSpecified;
        
        public ManagedObjectReference vm {
            get {
                return this.vmField;
            }
            set {
                this.vmField = value;
            }
        }
        
        public VirtualMachineRelocateSpec relocateSpec {
            get {
                return this.relocateSpecField;
            }
            set {
                this.relocateSpecField = value;
            }
        }
        
        public ManagedObjectReference destination {
            get {
                return this.destinationField;
            }
            set {
                this.destinationField = value;
            }
        }
        
        public float spaceUtilBefore {
            get {
                return this.spaceUtilBeforeField;
            }
            set {
                this.spaceUtilBeforeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool spaceUtilBeforeSpecified {
            get {
                return this.spaceUtilBeforeFieldSpecified;
            }
            set {
                this.spaceUtilBeforeFieldSpecified = value;
            }
        }
        
        public float spaceDemandBefore {
            get {
                return this.spaceDemandBeforeField;
            }
            set {
                this.spaceDemandBeforeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool spaceDemandBeforeSpecified {
            get {
                return this.spaceDemandBeforeFieldSpecified;
            }
            set {
                this.spaceDemandBeforeFieldSpecified = value;
            }
        }
        
        public float spaceUtilAfter {
            get {
                return this.spaceUtilAfterField;
            }
            set {
                this.spaceUtilAfterField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool spaceUtilAfterSpecified {
            get {
                return this.spaceUtilAfterFieldSpecified;
            }
            set {
                this.spaceUtilAfterFieldSpecified = value;
            }
        }
        
        public float spaceDemandAfter {
            get {
                return this.spaceDemandAfterField;
            }
            set {
                this.spaceDemandAfterField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool spaceDemandAfterSpecified {
            get {
                return this.spaceDemandAfterFieldSpecified;
            }
            set {
                this.spaceDemandAfterFieldSpecified = value;
            }
        }
        
        public float ioLatencyBefore {
            get {
                return this.ioLatencyBeforeField;
            }
            set {
                this.ioLatencyBeforeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ioLatencyBeforeSpecified {
            get {
                return this.ioLatencyBeforeFieldSpecified;
            }
            set {
                this.ioLatencyBeforeFieldSpecified = value;
            }
        }
    }
}
