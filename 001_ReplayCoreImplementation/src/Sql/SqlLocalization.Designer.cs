namespace Replay.Core.Implementation.Sql {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCode()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    public class SqlLocalization {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal SqlLocalization() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Replay.Core.Implementation.Sql.SqlLocalization", typeof(SqlLocalization).Assembly);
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
        public static string AdministratorPermissionsAreNotAvailable {
            get {
                return ResourceManager.GetString("AdministratorPermissionsAreNotAvailable", resourceCulture);
            }
        }
        public static string AgentDoesNotSupportAgentSideAttachabilityCheck {
            get {
                return ResourceManager.GetString("AgentDoesNotSupportAgentSideAttachabilityCheck", resourceCulture);
            }
        }
        public static string AgentIsOffline {
            get {
                return ResourceManager.GetString("AgentIsOffline", resourceCulture);
            }
        }
        public static string AgentNotFound {
            get {
                return ResourceManager.GetString("AgentNotFound", resourceCulture);
            }
        }
        public static string AgentProtectionGroupsContainSystemDatabasesOnly {
            get {
                return ResourceManager.GetString("AgentProtectionGroupsContainSystemDatabasesOnly", resourceCulture);
            }
        }
        public static string ApplianceAttachabilityLimitationError {
            get {
                return ResourceManager.GetString("ApplianceAttachabilityLimitationError", resourceCulture);
            }
        }
        public static string ApplianceForceAttachabilityLimitationError {
            get {
                return ResourceManager.GetString("ApplianceForceAttachabilityLimitationError", resourceCulture);
            }
        }
        public static string ApplianceScheduledAttachabilityLimitationError {
            get {
                return ResourceManager.GetString("ApplianceScheduledAttachabilityLimitationError", resourceCulture);
            }
        }
        public static string AttachabilityCchildJobCannotBeStartedAsStandaloneJob {
            get {
                return ResourceManager.GetString("AttachabilityCchildJobCannotBeStartedAsStandaloneJob", resourceCulture);
            }
        }
        public static string AttachabilityCheckFailedForDatabaseFromInstanceBecauseDatabaseIsOfflineOrCorrupted {
            get {
                return ResourceManager.GetString("AttachabilityCheckFailedForDatabaseFromInstanceBecauseDatabaseIsOfflineOrCorrupte" +
                        "d", resourceCulture);
            }
        }
        public static string AttachabilityCheckFailedForInstancesOfVolumeGroupBecauseItFailedToMount {
            get {
                return ResourceManager.GetString("AttachabilityCheckFailedForInstancesOfVolumeGroupBecauseItFailedToMount", resourceCulture);
            }
        }
        public static string AttachabilityCheckFailedForProtectedMachine {
            get {
                return ResourceManager.GetString("AttachabilityCheckFailedForProtectedMachine", resourceCulture);
            }
        }
        public static string AttachabilityCheckForRecoveryPointCannotBePerformedBecauseRecoveryPointIsIncomplete {
            get {
                return ResourceManager.GetString("AttachabilityCheckForRecoveryPointCannotBePerformedBecauseRecoveryPointIsIncomple" +
                        "te", resourceCulture);
            }
        }
        public static string AttachabilityCheckForRecoveryPointCannotBePerformedForAgentRecoveryPointOnly {
            get {
                return ResourceManager.GetString("AttachabilityCheckForRecoveryPointCannotBePerformedForAgentRecoveryPointOnly", resourceCulture);
            }
        }
        public static string AttachabilityCheckForRecoveryPointCannotBePerformedForReplicatedAgent {
            get {
                return ResourceManager.GetString("AttachabilityCheckForRecoveryPointCannotBePerformedForReplicatedAgent", resourceCulture);
            }
        }
        public static string AttachabilityCheckHasPerformed {
            get {
                return ResourceManager.GetString("AttachabilityCheckHasPerformed", resourceCulture);
            }
        }
        public static string AttachabilitySettingsAreNotConfigured {
            get {
                return ResourceManager.GetString("AttachabilitySettingsAreNotConfigured", resourceCulture);
            }
        }
        public static string CannotGetAttachabilityCheckErrorResultAttachabilityCheckHadnotBeenRanYet {
            get {
                return ResourceManager.GetString("CannotGetAttachabilityCheckErrorResultAttachabilityCheckHadnotBeenRanYet", resourceCulture);
            }
        }
        public static string CannotGetAttachabilityCheckErrorResultAttachabilityCheckIsInProgress {
            get {
                return ResourceManager.GetString("CannotGetAttachabilityCheckErrorResultAttachabilityCheckIsInProgress", resourceCulture);
            }
        }
        public static string CannotPerformAttachabilityCheckForProtectionGroupOnAgentBecauseNoCompleteRecoveryPointForThisGroup {
            get {
                return ResourceManager.GetString("CannotPerformAttachabilityCheckForProtectionGroupOnAgentBecauseNoCompleteRecovery" +
                        "PointForThisGroup", resourceCulture);
            }
        }
        public static string ChecksumCheckChildJobCannotBeStartedAsStandaloneJob {
            get {
                return ResourceManager.GetString("ChecksumCheckChildJobCannotBeStartedAsStandaloneJob", resourceCulture);
            }
        }

        public static string ErrorReadingVolumeImageHeader {
            get {
                return ResourceManager.GetString("ErrorReadingVolumeImageHeader", resourceCulture);
            }
        }

        public static string ErrorsDuringCredentialsVerification {
            get {
                return ResourceManager.GetString("ErrorsDuringCredentialsVerification", resourceCulture);
            }
        }
        public static string FailedToCheckAttachabilityOnSQLServerInstance {
            get {
                return ResourceManager.GetString("FailedToCheckAttachabilityOnSQLServerInstance", resourceCulture);
            }
        }
        public static string InstanceNotFound {
            get {
                return ResourceManager.GetString("InstanceNotFound", resourceCulture);
            }
        }
        public static string JobPhaseInProgress {
            get {
                return ResourceManager.GetString("JobPhaseInProgress", resourceCulture);
            }
        }
        public static string JobPhasePending {
            get {
                return ResourceManager.GetString("JobPhasePending", resourceCulture);
            }
        }

        public static string MountingVolumesFromGroup {
            get {
                return ResourceManager.GetString("MountingVolumesFromGroup", resourceCulture);
            }
        }
        public static string OneOrMoreDatabasesCannotBeAttachabilityCheckedBecauseTheyAreOfflineOrCorrupted {
            get {
                return ResourceManager.GetString("OneOrMoreDatabasesCannotBeAttachabilityCheckedBecauseTheyAreOfflineOrCorrupted", resourceCulture);
            }
        }
        public static string OneOrMoreOfChildDatabaseAttachabilityCheckJobsHaveFailed {
            get {
                return ResourceManager.GetString("OneOrMoreOfChildDatabaseAttachabilityCheckJobsHaveFailed", resourceCulture);
            }
        }
        public static string OneOrMoreSQLDatabaseHasFailedAttachabilityCheck {
            get {
                return ResourceManager.GetString("OneOrMoreSQLDatabaseHasFailedAttachabilityCheck", resourceCulture);
            }
        }
        public static string PerformingAttachabilityCheckForDatabaseFromSQLServerInstance {
            get {
                return ResourceManager.GetString("PerformingAttachabilityCheckForDatabaseFromSQLServerInstance", resourceCulture);
            }
        }
        public static string PerformingAttachabilityCheckForRecoveryPoint {
            get {
                return ResourceManager.GetString("PerformingAttachabilityCheckForRecoveryPoint", resourceCulture);
            }
        }
        public static string PerformingAttachabilityCheckOnAgent {
            get {
                return ResourceManager.GetString("PerformingAttachabilityCheckOnAgent", resourceCulture);
            }
        }
        public static string PhasePerformingAttachabilityCheckOfSQLDatabaseForRecoveryPoint {
            get {
                return ResourceManager.GetString("PhasePerformingAttachabilityCheckOfSQLDatabaseForRecoveryPoint", resourceCulture);
            }
        }
        public static string RecoveryPointCannotBeFound {
            get {
                return ResourceManager.GetString("RecoveryPointCannotBeFound", resourceCulture);
            }
        }
        public static string RecoveryPointInstancesContainSystemDatabasesOnly {
            get {
                return ResourceManager.GetString("RecoveryPointInstancesContainSystemDatabasesOnly", resourceCulture);
            }
        }
        public static string RecoveryPointIsAlreadyMountedForWriting {
            get {
                return ResourceManager.GetString("RecoveryPointIsAlreadyMountedForWriting", resourceCulture);
            }
        }
        public static string RecoveryPointIsFromReplicatedMachine {
            get {
                return ResourceManager.GetString("RecoveryPointIsFromReplicatedMachine", resourceCulture);
            }
        }
        public static string RecoveryPointIsIncomplete {
            get {
                return ResourceManager.GetString("RecoveryPointIsIncomplete", resourceCulture);
            }
        }
        public static string RecoveryPointIsRecoveryPointsOnlyMachine {
            get {
                return ResourceManager.GetString("RecoveryPointIsRecoveryPointsOnlyMachine", resourceCulture);
            }
        }
        public static string RecoveryPointOnlyDoesNotSupportAgentSideAttachabilityCheck {
            get {
                return ResourceManager.GetString("RecoveryPointOnlyDoesNotSupportAgentSideAttachabilityCheck", resourceCulture);
            }
        }
        public static string RecoveryPointsVolumeImagesMustBeLockedBeforeUsingAttachabilityCheckerFunctionality {
            get {
                return ResourceManager.GetString("RecoveryPointsVolumeImagesMustBeLockedBeforeUsingAttachabilityCheckerFunctionality" +
                        "", resourceCulture);
            }
        }
        public static string RunningAttachabilityCheckOfRecoveryPoint {
            get {
                return ResourceManager.GetString("RunningAttachabilityCheckOfRecoveryPoint", resourceCulture);
            }
        }
        public static string RunningNightlyAttachabilityCheck {
            get {
                return ResourceManager.GetString("RunningNightlyAttachabilityCheck", resourceCulture);
            }
        }
        public static string SqlAttachabilityCheckFailedBecauseFilestreamFeatureDisabled {
            get {
                return ResourceManager.GetString("SqlAttachabilityCheckFailedBecauseFilestreamFeatureDisabled", resourceCulture);
            }
        }
        public static string SQLDatabaseFromInstanceIsCorrupted {
            get {
                return ResourceManager.GetString("SQLDatabaseFromInstanceIsCorrupted", resourceCulture);
            }
        }
        public static string SQLDatabaseFromInstanceIsOffline {
            get {
                return ResourceManager.GetString("SQLDatabaseFromInstanceIsOffline", resourceCulture);
            }
        }
        public static string SQLDatabaseFromSQLServerInstanceIsBeingCheckedForAttachability {
            get {
                return ResourceManager.GetString("SQLDatabaseFromSQLServerInstanceIsBeingCheckedForAttachability", resourceCulture);
            }
        }
        public static string SqlServerInstallationWasNotFound {
            get {
                return ResourceManager.GetString("SqlServerInstallationWasNotFound", resourceCulture);
            }
        }
        public static string SQLServerInstanceIsUnavailable {
            get {
                return ResourceManager.GetString("SQLServerInstanceIsUnavailable", resourceCulture);
            }
        }
        public static string ThereAreNoSQLServerInstancesConfiguredForAttachabilityCheckOnCore {
            get {
                return ResourceManager.GetString("ThereAreNoSQLServerInstancesConfiguredForAttachabilityCheckOnCore", resourceCulture);
            }
        }
        public static string ThereIsNoConfiguredSQLServerInstanceOnCoreSuitableForAttachabilityCheckingDatabasesOfInstance {
            get {
                return ResourceManager.GetString("ThereIsNoConfiguredSQLServerInstanceOnCoreSuitableForAttachabilityCheckingDatabase" +
                        "sOfInstance", resourceCulture);
            }
        }
        public static string UnableSaveAttachabilityResults {
            get {
                return ResourceManager.GetString("UnableSaveAttachabilityResults", resourceCulture);
            }
        }
        public static string UnableToDoTheAttachabilityCheckForTheLegacyRecoveryPoint {
            get {
                return ResourceManager.GetString("UnableToDoTheAttachabilityCheckForTheLegacyRecoveryPoint", resourceCulture);
            }
        }
        public static string WrongSQLAttachabilitySettings {
            get {
                return ResourceManager.GetString("WrongSQLAttachabilitySettings", resourceCulture);
            }
        }
        public static string WrongSqlAttachabilitySettingsInstanceName {
            get {
                return ResourceManager.GetString("WrongSqlAttachabilitySettingsInstanceName", resourceCulture);
            }
        }
        public static string WrongSQLAttachabilitySettingsOnlyCoreSideSupported {
            get {
                return ResourceManager.GetString("WrongSQLAttachabilitySettingsOnlyCoreSideSupported", resourceCulture);
            }
        }
    }
}
