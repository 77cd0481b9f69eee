namespace Replay.Common.Implementation.Cloud {
    using System;

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class CoreCloudLocalization {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal CoreCloudLocalization() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Replay.Common.Implementation.Cloud.CoreCloudLocalization", typeof(CoreCloudLocalization).Assembly);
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

        public static string AccountNotFound {
            get {
                return ResourceManager.GetString("AccountNotFound", resourceCulture);
            }
        }

        public static string AccountWithSameCredentialsExists {
            get {
                return ResourceManager.GetString("AccountWithSameCredentialsExists", resourceCulture);
            }
        }

        public static string AccountWithSameNameExists {
            get {
                return ResourceManager.GetString("AccountWithSameNameExists", resourceCulture);
            }
        }

        public static string AzureCanNotStartDeployInBusyCloudService {
            get {
                return ResourceManager.GetString("AzureCanNotStartDeployInBusyCloudService", resourceCulture);
            }
        }

        public static string AzureCertificateEndpointSuffixNotRecognized {
            get {
                return ResourceManager.GetString("AzureCertificateEndpointSuffixNotRecognized", resourceCulture);
            }
        }

        public static string AzureDeployTargetContainerEqualsExportContainer {
            get {
                return ResourceManager.GetString("AzureDeployTargetContainerEqualsExportContainer", resourceCulture);
            }
        }

        public static string AzureDeploymentFailed {
            get {
                return ResourceManager.GetString("AzureDeploymentFailed", resourceCulture);
            }
        }

        public static string AzureDeploymentFailedWithCreatedVm {
            get {
                return ResourceManager.GetString("AzureDeploymentFailedWithCreatedVm", resourceCulture);
            }
        }

        public static string AzureRegion_China {
            get {
                return ResourceManager.GetString("AzureRegion_China", resourceCulture);
            }
        }

        public static string AzureRegion_Germany {
            get {
                return ResourceManager.GetString("AzureRegion_Germany", resourceCulture);
            }
        }

        public static string AzureRegion_Global {
            get {
                return ResourceManager.GetString("AzureRegion_Global", resourceCulture);
            }
        }

        public static string AzureRegion_Government {
            get {
                return ResourceManager.GetString("AzureRegion_Government", resourceCulture);
            }
        }

        public static string AzureSourceContainerIsUsedForDeploy {
            get {
                return ResourceManager.GetString("AzureSourceContainerIsUsedForDeploy", resourceCulture);
            }
        }

        public static string AzureTargetAndSourceContainerAreEqual {
            get {
                return ResourceManager.GetString("AzureTargetAndSourceContainerAreEqual", resourceCulture);
            }
        }

        public static string AzureTargetContainerIsUsedForDeploy {
            get {
                return ResourceManager.GetString("AzureTargetContainerIsUsedForDeploy", resourceCulture);
            }
        }

        public static string CannotResolveDraasAddress {
            get {
                return ResourceManager.GetString("CannotResolveDraasAddress", resourceCulture);
            }
        }

        public static string CloudCredentialsAreNotSpecified {
            get {
                return ResourceManager.GetString("CloudCredentialsAreNotSpecified", resourceCulture);
            }
        }

        public static string DeployCloudVirtualMachineJobCannotStartToExistedTargetContainer {
            get {
                return ResourceManager.GetString("DeployCloudVirtualMachineJobCannotStartToExistedTargetContainer", resourceCulture);
            }
        }

        public static string DeployCloudVirtualMachineJobSummary {
            get {
                return ResourceManager.GetString("DeployCloudVirtualMachineJobSummary", resourceCulture);
            }
        }

        public static string DeployQueueAzureSourceContainerExists {
            get {
                return ResourceManager.GetString("DeployQueueAzureSourceContainerExists", resourceCulture);
            }
        }

        public static string DeployQueueAzureTargetContainerExists {
            get {
                return ResourceManager.GetString("DeployQueueAzureTargetContainerExists", resourceCulture);
            }
        }

        public static string DisksMetadataCannotBeObtainedWhenExportIsRunning {
            get {
                return ResourceManager.GetString("DisksMetadataCannotBeObtainedWhenExportIsRunning", resourceCulture);
            }
        }

        public static string DownloadingFromCloud {
            get {
                return ResourceManager.GetString("DownloadingFromCloud", resourceCulture);
            }
        }

        public static string ExportQueueAzureSourceContainerExists {
            get {
                return ResourceManager.GetString("ExportQueueAzureSourceContainerExists", resourceCulture);
            }
        }

        public static string ExportQueueAzureTargetContainerExists {
            get {
                return ResourceManager.GetString("ExportQueueAzureTargetContainerExists", resourceCulture);
            }
        }

        public static string FailureReason {
            get {
                return ResourceManager.GetString("FailureReason", resourceCulture);
            }
        }

        public static string InvalidAccount {
            get {
                return ResourceManager.GetString("InvalidAccount", resourceCulture);
            }
        }

        public static string JobRequestIsNotPresent {
            get {
                return ResourceManager.GetString("JobRequestIsNotPresent", resourceCulture);
            }
        }

        public static string ManagementCertificateCanNotUpdate {
            get {
                return ResourceManager.GetString("ManagementCertificateCanNotUpdate", resourceCulture);
            }
        }

        public static string ManagementCertificateConnectionCheckFailed {
            get {
                return ResourceManager.GetString("ManagementCertificateConnectionCheckFailed", resourceCulture);
            }
        }

        public static string ManagementCertificateHasShorterAction {
            get {
                return ResourceManager.GetString("ManagementCertificateHasShorterAction", resourceCulture);
            }
        }

        public static string ManagementCertificateInUse {
            get {
                return ResourceManager.GetString("ManagementCertificateInUse", resourceCulture);
            }
        }

        public static string ManagementCertificateIsExpired {
            get {
                return ResourceManager.GetString("ManagementCertificateIsExpired", resourceCulture);
            }
        }

        public static string ManagementCertificateNotFound {
            get {
                return ResourceManager.GetString("ManagementCertificateNotFound", resourceCulture);
            }
        }

        public static string ManagementCertificateStartDateIsInFuture {
            get {
                return ResourceManager.GetString("ManagementCertificateStartDateIsInFuture", resourceCulture);
            }
        }

        public static string OperatingSystemIsNotSupported {
            get {
                return ResourceManager.GetString("OperatingSystemIsNotSupported", resourceCulture);
            }
        }

        public static string PublishSettingsFileContentIsInvalid {
            get {
                return ResourceManager.GetString("PublishSettingsFileContentIsInvalid", resourceCulture);
            }
        }

        public static string SpecifiedAccountIsNotAmazone {
            get {
                return ResourceManager.GetString("SpecifiedAccountIsNotAmazone", resourceCulture);
            }
        }

        public static string UploadingToCloud {
            get {
                return ResourceManager.GetString("UploadingToCloud", resourceCulture);
            }
        }

        public static string WindowsAzureGuestMachineNotSupportedArchitecture {
            get {
                return ResourceManager.GetString("WindowsAzureGuestMachineNotSupportedArchitecture", resourceCulture);
            }
        }

        public static string AzureVirtualMachineNameIsNotSpecified {
            get {
                return ResourceManager.GetString("AzureVirtualMachineNameIsNotSpecified", resourceCulture);
            }
        }

        public static string AzureStorageAccountIsNotInSubscription {
            get {
                return ResourceManager.GetString("AzureStorageAccountIsNotInSubscription", resourceCulture);
            }
        }

        public static string AzureCloudAccountIsNotWindowsAzure {
            get {
                return ResourceManager.GetString("AzureCloudAccountIsNotWindowsAzure", resourceCulture);
            }
        }

        public static string AzureCloudServiceNotFound {
            get {
                return ResourceManager.GetString("AzureCloudServiceNotFound", resourceCulture);
            }
        }

        public static string AzureCloudServiceInOtherRegion {
            get {
                return ResourceManager.GetString("AzureCloudServiceInOtherRegion", resourceCulture);
            }
        }

        public static string AzureTargetLocationIsNotEmpty {
            get {
                return ResourceManager.GetString("AzureTargetLocationIsNotEmpty", resourceCulture);
            }
        }

        public static string AzureNoRoleSizeAvailable {
            get {
                return ResourceManager.GetString("AzureNoRoleSizeAvailable", resourceCulture);
            }
        }
    }
}
