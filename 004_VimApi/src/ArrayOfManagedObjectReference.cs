namespace VimApi {
    using System.Diagnostics;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:vim25")]
    public class ArrayOfManagedObjectReference {
        
        private ManagedObjectReference[] ManagedObjectReferenceField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("ManagedObjectReference")]
        public ManagedObjectReference[] ManagedObjectReference {
            get {
                return this.ManagedObjectReferenceField;
            }
            set {
                this.ManagedObjectReferenceField = value;
            }
        }
    }
}
