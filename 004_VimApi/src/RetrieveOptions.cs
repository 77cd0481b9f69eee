namespace VimApi {
    using System.Diagnostics;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:vim25")]
    public class RetrieveOptions : DynamicData {
        
        private int maxObjectsField;
        
        private bool maxObjectsFieldSpecified;
        
        /// <remarks/>
        public int maxObjects {
            get {
                return this.maxObjectsField;
            }
            set {
                this.maxObjectsField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool maxObjectsSpecified {
            get {
                return this.maxObjectsFieldSpecified;
            }
            set {
                this.maxObjectsFieldSpecified = value;
            }
        }
    }
}
