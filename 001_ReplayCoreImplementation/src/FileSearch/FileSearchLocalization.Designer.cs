namespace Replay.Core.Implementation.FileSearch {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class FileSearchLocalization {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal FileSearchLocalization() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Replay.Core.Implementation.FileSearch.FileSearchLocalization", typeof(FileSearchLocalization).Assembly);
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
        ///   Looks up a localized string similar to all locations.
        /// </summary>
        public static string AllLocations {
            get {
                return ResourceManager.GetString("AllLocations", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Canceling the search.
        /// </summary>
        public static string CancelingSearch {
            get {
                return ResourceManager.GetString("CancelingSearch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mounting the volume image.
        /// </summary>
        public static string FileRestoreJobPhaseMounting {
            get {
                return ResourceManager.GetString("FileRestoreJobPhaseMounting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Searching the recovery point of {0} in '{1}'.
        /// </summary>
        public static string FileSearchJobPhaseSearching {
            get {
                return ResourceManager.GetString("FileSearchJobPhaseSearching", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Searching for '{0}' in {1} in the recovery points from {2} to {3} of '{4}'.
        /// </summary>
        public static string FileSearchJobSummary {
            get {
                return ResourceManager.GetString("FileSearchJobSummary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Done.
        /// </summary>
        public static string JobPhaseDone {
            get {
                return ResourceManager.GetString("JobPhaseDone", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Initializing.
        /// </summary>
        public static string JobPhaseInitializing {
            get {
                return ResourceManager.GetString("JobPhaseInitializing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Restoring files from the mounted volume image.
        /// </summary>
        public static string JobPhaseRestoringFromMount {
            get {
                return ResourceManager.GetString("JobPhaseRestoringFromMount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Starting.
        /// </summary>
        public static string JobPhaseStarting {
            get {
                return ResourceManager.GetString("JobPhaseStarting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Waiting to start.
        /// </summary>
        public static string JobPhaseWaitingToStart {
            get {
                return ResourceManager.GetString("JobPhaseWaitingToStart", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Restoring {0} files from '{1}' to '{2}'.
        /// </summary>
        public static string MountedVolumeFileRestoreJobSummary {
            get {
                return ResourceManager.GetString("MountedVolumeFileRestoreJobSummary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Searching '{0}' mounted at '{1}' in {2} for '{3}'.
        /// </summary>
        public static string MountedVolumeFileSearchJobSummary {
            get {
                return ResourceManager.GetString("MountedVolumeFileSearchJobSummary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Searching in '{0}'.
        /// </summary>
        public static string VolumeFileSearchJobPhaseSearching {
            get {
                return ResourceManager.GetString("VolumeFileSearchJobPhaseSearching", resourceCulture);
            }
        }
    }
}
