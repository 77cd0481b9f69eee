namespace Replay.Common.Implementation.OperatingSystem {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class OperatingSystemServiceLocalization {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal OperatingSystemServiceLocalization() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Replay.Common.Implementation.OperatingSystem.OperatingSystemServiceLocalization", typeof(OperatingSystemServiceLocalization).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The storage location identifier &#x27;{0}&#x27; cannot be parsed..
        /// </summary>
        public static string CannotParseStorageLocationIdentifier {
            get {
                return ResourceManager.GetString("CannotParseStorageLocationIdentifier", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The storage location &#x27;{0}&#x27; does not exist..
        /// </summary>
        public static string StorageLocationDoesNotExist {
            get {
                return ResourceManager.GetString("StorageLocationDoesNotExist", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The storage location name cannot be empty..
        /// </summary>
        public static string StorageLocationNameCannotBeEmpty {
            get {
                return ResourceManager.GetString("StorageLocationNameCannotBeEmpty", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to A storage location with the name &#x27;{0}&#x27; already exists: {1}.
        /// </summary>
        public static string StrorageLocationWithNameAlreadyExists {
            get {
                return ResourceManager.GetString("StrorageLocationWithNameAlreadyExists", resourceCulture);
            }
        }
    }
}
