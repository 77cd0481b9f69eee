namespace Replay.Core.Implementation.CoreConfigurationBackupRestore {
    using System;

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class CoreConfigurationBackupRestoreLocalization {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal CoreConfigurationBackupRestoreLocalization() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Replay.Core.Implementation.CoreConfigurationBackupRestore.CoreConfigurationBackupRestoreLocalization", typeof(CoreConfigurationBackupRestoreLocalization).Assembly);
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

        public static string BackupConfigurationNotHaveVersion {
            get {
                return ResourceManager.GetString("BackupConfigurationNotHaveVersion", resourceCulture);
            }
        }

        public static string BackupVersionMismatch {
            get {
                return ResourceManager.GetString("BackupVersionMismatch", resourceCulture);
            }
        }

        public static string CoreConfigurationBackupTargetNotSpecified {
            get {
                return ResourceManager.GetString("CoreConfigurationBackupTargetNotSpecified", resourceCulture);
            }
        }

        public static string DirectoryNotFound {
            get {
                return ResourceManager.GetString("DirectoryNotFound", resourceCulture);
            }
        }

        public static string FailedToWriteConfigurationOfServices {
            get {
                return ResourceManager.GetString("FailedToWriteConfigurationOfServices", resourceCulture);
            }
        }

        public static string FileNotFound {
            get {
                return ResourceManager.GetString("FileNotFound", resourceCulture);
            }
        }

        public static string InvalidBackupConfiguration {
            get {
                return ResourceManager.GetString("InvalidBackupConfiguration", resourceCulture);
            }
        }
    }
}
