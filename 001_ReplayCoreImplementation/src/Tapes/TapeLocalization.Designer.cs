namespace Replay.Core.Implementation.Tapes {
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class TapeLocalization {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal TapeLocalization() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Replay.Core.Implementation.Tapes.TapeLocalization", typeof(TapeLocalization).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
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
        ///   Looks up a localized string similar to Writing archive segment {0} to tape.
        /// </summary>
        public static string ArchiveSegmentJobSummary {
            get {
                return ResourceManager.GetString("ArchiveSegmentJobSummary", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Importing the archive restored from tape.
        /// </summary>
        public static string ImportArchiveJobSummary {
            get {
                return ResourceManager.GetString("ImportArchiveJobSummary", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Preparing to import the segment.
        /// </summary>
        public static string PhasePreparingImportJob {
            get {
                return ResourceManager.GetString("PhasePreparingImportJob", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Restoring the segment from tape.
        /// </summary>
        public static string PhaseRestoringSegment {
            get {
                return ResourceManager.GetString("PhaseRestoringSegment", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Verifying the segment.
        /// </summary>
        public static string PhaseVerifyingSegment {
            get {
                return ResourceManager.GetString("PhaseVerifyingSegment", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Waiting for the next segment from tape.
        /// </summary>
        public static string PhaseWaitingForSegment {
            get {
                return ResourceManager.GetString("PhaseWaitingForSegment", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Waiting for the tape job to free space for the next segment.
        /// </summary>
        public static string PhaseWaitingTapeJob {
            get {
                return ResourceManager.GetString("PhaseWaitingTapeJob", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Writing the segment to tape.
        /// </summary>
        public static string PhaseWritingSegmentToTape {
            get {
                return ResourceManager.GetString("PhaseWritingSegmentToTape", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Restoring {0} machine(s) from tape.
        /// </summary>
        public static string RestoreJobSummary {
            get {
                return ResourceManager.GetString("RestoreJobSummary", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Restoring segment {0} of {1} from tape.
        /// </summary>
        public static string RestoreSegmentJobSummary {
            get {
                return ResourceManager.GetString("RestoreSegmentJobSummary", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The tape job '{0}' failed: {1}.
        /// </summary>
        public static string TapeJobFailed {
            get {
                return ResourceManager.GetString("TapeJobFailed", resourceCulture);
            }
        }
    }
}
