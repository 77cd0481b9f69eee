namespace SpbmProxyService {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    using System.ComponentModel;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:pbm")]
    public partial class PbmComplianceResult : DynamicData {
        
        private System.DateTime checkTimeField;
        
        private PbmServerObjectRef entityField;
        
        private PbmProfileId profileField;
        
        private string complianceTaskStatusField;
        
        private string complianceStatusField;
        
        private bool mismatchField;
        
        private PbmCompliancePolicyStatus[] violatedPoliciesField;
        
        private LocalizedMethodFault[] errorCauseField;
        
        private PbmComplianceOperationalStatus operationalStatusField;
        
        private PbmExtendedElementDescription infoField;
        
        /// <remarks/>
        public System.DateTime checkTime {
            get {
                return this.checkTimeField;
            }
            set {
                this.checkTimeField = value;
            }
        }
        
        /// <remarks/>
        public PbmServerObjectRef entity {
            get {
                return this.entityField;
            }
            set {
                this.entityField = value;
            }
        }
        
        /// <remarks/>
        public PbmProfileId profile {
            get {
                return this.profileField;
            }
            set {
                this.profileField = value;
            }
        }
        
        /// <remarks/>
        public string complianceTaskStatus {
            get {
                return this.complianceTaskStatusField;
            }
            set {
                this.complianceTaskStatusField = value;
            }
        }
        
        /// <remarks/>
        public string complianceStatus {
            get {
                return this.complianceStatusField;
            }
            set {
                this.complianceStatusField = value;
            }
        }
        
        /// <remarks/>
        public bool mismatch {
            get {
                return this.mismatchField;
            }
            set {
                this.mismatchField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("violatedPolicies")]
        public PbmCompliancePolicyStatus[] violatedPolicies {
            get {
                return this.violatedPoliciesField;
            }
            set {
                this.violatedPoliciesField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("errorCause")]
        public LocalizedMethodFault[] errorCause {
            get {
                return this.errorCauseField;
            }
            set {
                this.errorCauseField = value;
            }
        }
        
        /// <remarks/>
        public PbmComplianceOperationalStatus operationalStatus {
            get {
                return this.operationalStatusField;
            }
            set {
                this.operationalStatusField = value;
            }
        }
        
        /// <remarks/>
        public PbmExtendedElementDescription info {
            get {
                return this.infoField;
            }
            set {
                this.infoField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:pbm")]
    public partial class PbmCompliancePolicyStatus : DynamicData {
        private PbmCapabilityInstance expectedValueField;

        private PbmCapabilityInstance currentValueField;

        public PbmCapabilityInstance expectedValue {
            get {
                return this.expectedValueField;
            }
            set {
                this.expectedValueField = value;
            }
        }

        public PbmCapabilityInstance currentValue {
            get {
                return this.currentValueField;
            }
            set {
                this.currentValueField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:pbm")]
    public partial class PbmComplianceOperationalStatus : DynamicData {
        
        private bool healthyField;
        
        private bool healthyFieldSpecified;
        
        private System.DateTime operationETAField;
        
        private bool operationETAFieldSpecified;
        
        private long operationProgressField;
        
        private bool operationProgressFieldSpecified;
        
        private bool transitionalField;
        
        private bool transitionalFieldSpecified;
        
        /// <remarks/>
        public bool healthy {
            get {
                return this.healthyField;
            }
            set {
                this.healthyField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool healthySpecified {
            get {
                return this.healthyFieldSpecified;
            }
            set {
                this.healthyFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public System.DateTime operationETA {
            get {
                return this.operationETAField;
            }
            set {
                this.operationETAField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool operationETASpecified {
            get {
                return this.operationETAFieldSpecified;
            }
            set {
                this.operationETAFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public long operationProgress {
            get {
                return this.operationProgressField;
            }
            set {
                this.operationProgressField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool operationProgressSpecified {
            get {
                return this.operationProgressFieldSpecified;
            }
            set {
                this.operationProgressFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public bool transitional {
            get {
                return this.transitionalField;
            }
            set {
                this.transitionalField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool transitionalSpecified {
            get {
                return this.transitionalFieldSpecified;
            }
            set {
                this.transitionalFieldSpecified = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:pbm")]
    public partial class PbmCapabilityVendorNamespaceInfo : DynamicData {
        
        private PbmCapabilitySchemaVendorInfo vendorInfoField;
        
        private PbmCapabilityNamespaceInfo namespaceInfoField;
        
        /// <remarks/>
        public PbmCapabilitySchemaVendorInfo vendorInfo {
            get {
                return this.vendorInfoField;
            }
            set {
                this.vendorInfoField = value;
            }
        }
        
        /// <remarks/>
        public PbmCapabilityNamespaceInfo namespaceInfo {
            get {
                return this.namespaceInfoField;
            }
            set {
                this.namespaceInfoField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:pbm")]
    public partial class PbmCapabilitySchemaVendorInfo : DynamicData {
        
        private string vendorUuidField;
        
        private PbmExtendedElementDescription infoField;
        
        /// <remarks/>
        public string vendorUuid {
            get {
                return this.vendorUuidField;
            }
            set {
                this.vendorUuidField = value;
            }
        }
        
        /// <remarks/>
        public PbmExtendedElementDescription info {
            get {
                return this.infoField;
            }
            set {
                this.infoField = value;
            }
        }
    }
}
