namespace Replay.Core.Implementation.RecoveryPoints {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class RecoveryPointsLocalization {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal RecoveryPointsLocalization() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Replay.Core.Implementation.RecoveryPoints.RecoveryPointsLocalization", typeof(RecoveryPointsLocalization).Assembly);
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
        ///   Looks up a localized string similar to The repository '{0}' is unreachable..
        /// </summary>
        public static string AgentRepositoryUnreachable {
            get {
                return ResourceManager.GetString("AgentRepositoryUnreachable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Allocation unit size: {0} ({1}).
        /// </summary>
        public static string AllocationUnitSizeTemplate {
            get {
                return ResourceManager.GetString("AllocationUnitSizeTemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Boot: {0}.
        /// </summary>
        public static string BootTemplate {
            get {
                return ResourceManager.GetString("BootTemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Broken records have been found in {0} volume images: {1}.
        /// </summary>
        public static string BrokenDvmRecordsHaveBeenFound {
            get {
                return ResourceManager.GetString("BrokenDvmRecordsHaveBeenFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bytes per sector: {0} ({1}).
        /// </summary>
        public static string BytesPerSectorTemplate {
            get {
                return ResourceManager.GetString("BytesPerSectorTemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recovery points cannot be deleted while the repository is being maintained..
        /// </summary>
        public static string CannotDeleteRecoveryPoints {
            get {
                return ResourceManager.GetString("CannotDeleteRecoveryPoints", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cannot increment the reference count of a deleted volume image..
        /// </summary>
        public static string CannotIncrementRefCountOnDeletedVolumeImage {
            get {
                return ResourceManager.GetString("CannotIncrementRefCountOnDeletedVolumeImage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cannot mount the volume image for writing because its existing writable version is pinned..
        /// </summary>
        public static string CannotMountWritableWhenExistingWritableVersionIsPinned {
            get {
                return ResourceManager.GetString("CannotMountWritableWhenExistingWritableVersionIsPinned", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cannot pin a writable version that is already pinned..
        /// </summary>
        public static string CannotPinWritableVersionThatIsAlreadyPinned {
            get {
                return ResourceManager.GetString("CannotPinWritableVersionThatIsAlreadyPinned", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Capacity: {0} ({1}).
        /// </summary>
        public static string CapacityTemplate {
            get {
                return ResourceManager.GetString("CapacityTemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The check disk host exited with code {0}..
        /// </summary>
        public static string CheckDiskHostExitedWithCode {
            get {
                return ResourceManager.GetString("CheckDiskHostExitedWithCode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Checking recovery points of '{0}'.
        /// </summary>
        public static string CheckingRecoveryPoints {
            get {
                return ResourceManager.GetString("CheckingRecoveryPoints", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Checking {0} recovery points by chkdsk: {1}.
        /// </summary>
        public static string CheckingVolumeImagesByChkdsk {
            get {
                return ResourceManager.GetString("CheckingVolumeImagesByChkdsk", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Checking {0} recovery points by mounting: {1}.
        /// </summary>
        public static string CheckingVolumeImagesByMount {
            get {
                return ResourceManager.GetString("CheckingVolumeImagesByMount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Checking volume images by reading them.
        /// </summary>
        public static string CheckingVolumeImagesByRead {
            get {
                return ResourceManager.GetString("CheckingVolumeImagesByRead", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Checking {0} of {1} recovery points by reading: {2}.
        /// </summary>
        public static string CheckingVolumeImagesByReadOnRecoveryPoint {
            get {
                return ResourceManager.GetString("CheckingVolumeImagesByReadOnRecoveryPoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cleaning up after a previous job.
        /// </summary>
        public static string CleaningUpFromPreviousJob {
            get {
                return ResourceManager.GetString("CleaningUpFromPreviousJob", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The current epoch must be greater than the start epoch..
        /// </summary>
        public static string CurrentEpochValueShouldBeGreaterThenStartEpochValue {
            get {
                return ResourceManager.GetString("CurrentEpochValueShouldBeGreaterThenStartEpochValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A cyclic chain of volume images was found..
        /// </summary>
        public static string CyclicChainFound {
            get {
                return ResourceManager.GetString("CyclicChainFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to data.
        /// </summary>
        public static string Data {
            get {
                return ResourceManager.GetString("Data", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Deleting all recovery points of '{0}'.
        /// </summary>
        public static string DeletingAllRecoveryPointsFor {
            get {
                return ResourceManager.GetString("DeletingAllRecoveryPointsFor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Deleting the chain of recovery points from {0} of '{1}'.
        /// </summary>
        public static string DeletingChainOfRecovery {
            get {
                return ResourceManager.GetString("DeletingChainOfRecovery", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Deleting the orphaned chain of volume images of '{0}' of '{1}'.
        /// </summary>
        public static string DeletingOrphanedChainOfVolumeImages {
            get {
                return ResourceManager.GetString("DeletingOrphanedChainOfVolumeImages", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Deleting recovery points.
        /// </summary>
        public static string DeletingRecoveryPoints {
            get {
                return ResourceManager.GetString("DeletingRecoveryPoints", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Deleting recovery points of '{0}'.
        /// </summary>
        public static string DeletingRecoveryPointsForAgent {
            get {
                return ResourceManager.GetString("DeletingRecoveryPointsForAgent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Deleting recovery points from {0} to {1} of '{2}'.
        /// </summary>
        public static string DeletingRecoveryPointsFrom {
            get {
                return ResourceManager.GetString("DeletingRecoveryPointsFrom", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Deleting {0} volume images ({1}) of '{2}'.
        /// </summary>
        public static string DeletingVolumeImages {
            get {
                return ResourceManager.GetString("DeletingVolumeImages", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Deleting volume images.
        /// </summary>
        public static string DeletingVolumeImagesPhase {
            get {
                return ResourceManager.GetString("DeletingVolumeImagesPhase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Device name: {0}.
        /// </summary>
        public static string DeviceNameTemplate {
            get {
                return ResourceManager.GetString("DeviceNameTemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Disks:.
        /// </summary>
        public static string Disks {
            get {
                return ResourceManager.GetString("Disks", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Disks which contain all or part of the volume:.
        /// </summary>
        public static string Diskswhichcontainallorpartofthevolume {
            get {
                return ResourceManager.GetString("Diskswhichcontainallorpartofthevolume", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Display name: {0}.
        /// </summary>
        public static string DisplayNameTemplate {
            get {
                return ResourceManager.GetString("DisplayNameTemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The encryption key of the volume images {0} is locked..
        /// </summary>
        public static string EncryptionKeyIsLocked {
            get {
                return ResourceManager.GetString("EncryptionKeyIsLocked", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error: {0}.
        /// </summary>
        public static string ErrorTemplate {
            get {
                return ResourceManager.GetString("ErrorTemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Exporting the tree of volume images to '{0}'.
        /// </summary>
        public static string ExportingVolumeImagesTreeToFile {
            get {
                return ResourceManager.GetString("ExportingVolumeImagesTreeToFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check disk failed on one or more volume images: {0}.
        /// </summary>
        public static string FailedToCheckDiskOneOrMoreVolumeImages {
            get {
                return ResourceManager.GetString("FailedToCheckDiskOneOrMoreVolumeImages", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mounting failed on one or more volume images: {0}.
        /// </summary>
        public static string FailedToMountOneOrMoreVolumeImages {
            get {
                return ResourceManager.GetString("FailedToMountOneOrMoreVolumeImages", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The read check failed on {0} volume images: {1}.
        /// </summary>
        public static string FailedToReadCheckOneOrMoreVolumeImages {
            get {
                return ResourceManager.GetString("FailedToReadCheckOneOrMoreVolumeImages", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Free space: {0} ({1}).
        /// </summary>
        public static string FreeSpaceTemplate {
            get {
                return ResourceManager.GetString("FreeSpaceTemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Id: {0}.
        /// </summary>
        public static string IdTemplate {
            get {
                return ResourceManager.GetString("IdTemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to keys.
        /// </summary>
        public static string Keys {
            get {
                return ResourceManager.GetString("Keys", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Label: {0}.
        /// </summary>
        public static string LabelTemplate {
            get {
                return ResourceManager.GetString("LabelTemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Looking for orphaned volume images of '{0}'.
        /// </summary>
        public static string LookingForOrphanedVolumeImages {
            get {
                return ResourceManager.GetString("LookingForOrphanedVolumeImages", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Name: {0}.
        /// </summary>
        public static string NameTemplate {
            get {
                return ResourceManager.GetString("NameTemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The protected machine has no protection configuration..
        /// </summary>
        public static string NoProtectionConfigurationForAgent {
            get {
                return ResourceManager.GetString("NoProtectionConfigurationForAgent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to There are no volume images in the range..
        /// </summary>
        public static string NoVolumesInRange {
            get {
                return ResourceManager.GetString("NoVolumesInRange", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Checking these recovery points is not supported..
        /// </summary>
        public static string NotSupportedCheckingRps {
            get {
                return ResourceManager.GetString("NotSupportedCheckingRps", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to the volume uses deduplication that the Core cannot read.
        /// </summary>
        public static string NotSupportedDeduplication {
            get {
                return ResourceManager.GetString("NotSupportedDeduplication", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to the file system of the volume is not supported by the Core.
        /// </summary>
        public static string NotSupportedFileSystem {
            get {
                return ResourceManager.GetString("NotSupportedFileSystem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to the volume uses single-instance storage that the Core cannot read.
        /// </summary>
        public static string NotSupportedSingleInstanceStorage {
            get {
                return ResourceManager.GetString("NotSupportedSingleInstanceStorage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to There is nothing to delete..
        /// </summary>
        public static string NothingToDelete {
            get {
                return ResourceManager.GetString("NothingToDelete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to There are no recovery points to delete in the range..
        /// </summary>
        public static string NothingToDeleteException {
            get {
                return ResourceManager.GetString("NothingToDeleteException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Number: {0}.
        /// </summary>
        public static string NumberTemplate {
            get {
                return ResourceManager.GetString("NumberTemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} of '{1}' on '{2}' as of {3} ({4} local time).
        /// </summary>
        public static string OfOnAsOfCoreLocalTime {
            get {
                return ResourceManager.GetString("OfOnAsOfCoreLocalTime", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} orphaned volume images were found: {1}.
        /// </summary>
        public static string OrphanedVolumeImagesFound {
            get {
                return ResourceManager.GetString("OrphanedVolumeImagesFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Partition style: {0}.
        /// </summary>
        public static string PartitionStyleTemplate {
            get {
                return ResourceManager.GetString("PartitionStyleTemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Primary mount point: {0}.
        /// </summary>
        public static string PrimaryMountPointTemplate {
            get {
                return ResourceManager.GetString("PrimaryMountPointTemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The range contains orphaned recovery points..
        /// </summary>
        public static string RangeContainsOrphanedRecoveryPointsException {
            get {
                return ResourceManager.GetString("RangeContainsOrphanedRecoveryPointsException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The range contains recovery points that are waiting on a seed drive..
        /// </summary>
        public static string RangeContainsRecoveryPointsFromSeedDriveException {
            get {
                return ResourceManager.GetString("RangeContainsRecoveryPointsFromSeedDriveException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Raw partition size: {0} ({1}).
        /// </summary>
        public static string RawPartitionTotalSizeTemplate {
            get {
                return ResourceManager.GetString("RawPartitionTotalSizeTemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The recovery point '{0}' was not found..
        /// </summary>
        public static string RecoveryPointNotFound {
            get {
                return ResourceManager.GetString("RecoveryPointNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Storage metadata of the recovery point:.
        /// </summary>
        public static string RecoveryPointStorageMetadata {
            get {
                return ResourceManager.GetString("RecoveryPointStorageMetadata", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Serial number: {0}.
        /// </summary>
        public static string SerialNumberTemplate {
            get {
                return ResourceManager.GetString("SerialNumberTemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The snapshot has been deleted..
        /// </summary>
        public static string SnapshotHasBeenDeleted {
            get {
                return ResourceManager.GetString("SnapshotHasBeenDeleted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Snapshot of '{0}' on '{1}' at {2} ({3} local time).
        /// </summary>
        public static string SnapshotOfOnAs {
            get {
                return ResourceManager.GetString("SnapshotOfOnAs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The specified protected machine does not exist..
        /// </summary>
        public static string SpecifiedAgentIdDoesNot {
            get {
                return ResourceManager.GetString("SpecifiedAgentIdDoesNot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The start epoch must not be greater than the end epoch..
        /// </summary>
        public static string StartEpochValueShouldBeLessOrEqualToEndEpochValue {
            get {
                return ResourceManager.GetString("StartEpochValueShouldBeLessOrEqualToEndEpochValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Synchronizing recovery points of '{0}'.
        /// </summary>
        public static string SynchronizingRecoveryPoints {
            get {
                return ResourceManager.GetString("SynchronizingRecoveryPoints", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to System: {0}.
        /// </summary>
        public static string SystemTemplate {
            get {
                return ResourceManager.GetString("SystemTemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The recovery point '{0}' already contains a volume image '{1}', which is identified by TEVO ID '{2}' and cannot be replaced by volume image '{3}', which is identified by TEVO ID '{4}'..
        /// </summary>
        public static string TheRecoveryPointTevoGuid {
            get {
                return ResourceManager.GetString("TheRecoveryPointTevoGuid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The recovery point '{0}' already contains a volume image '{1}', which is identified by id '{2}' and cannot be replaced by volume image '{3}', which is identified by id '{4}'..
        /// </summary>
        public static string TheRecoveryPointWhichDublicate {
            get {
                return ResourceManager.GetString("TheRecoveryPointWhichDublicate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The recovery point is missing the information about the physical layout of this volume..
        /// </summary>
        public static string TheRecoveryPointisMissingTheInformationAboutThisVolumePhysicalLayout {
            get {
                return ResourceManager.GetString("TheRecoveryPointisMissingTheInformationAboutThisVolumePhysicalLayout", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The specified older volume image is not an ancestor of this volume image..
        /// </summary>
        public static string TheSpecifiedOlderVolumeImageIsNoAnAncestorOfThisVolumeImage {
            get {
                return ResourceManager.GetString("TheSpecifiedOlderVolumeImageIsNoAnAncestorOfThisVolumeImage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown protected machine.
        /// </summary>
        public static string UnknownAgent {
            get {
                return ResourceManager.GetString("UnknownAgent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to the volume image holds a disk image.
        /// </summary>
        public static string VolumeImageContainsDiskImage {
            get {
                return ResourceManager.GetString("VolumeImageContainsDiskImage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rebuilding the index of the volume image '{0}' was interrupted..
        /// </summary>
        public static string VolumeImageIndexRebuildingInterrupted {
            get {
                return ResourceManager.GetString("VolumeImageIndexRebuildingInterrupted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The volume image of epoch {0} has not been found..
        /// </summary>
        public static string VolumeImageWithEpochHasNotBeenFound {
            get {
                return ResourceManager.GetString("VolumeImageWithEpochHasNotBeenFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Volume images:.
        /// </summary>
        public static string VolumeImages {
            get {
                return ResourceManager.GetString("VolumeImages", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Volumes:.
        /// </summary>
        public static string Volumes {
            get {
                return ResourceManager.GetString("Volumes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Volumes which are located on this disk: {0}.
        /// </summary>
        public static string VolumesWhichAreLocatedOnThisDiskTemplate {
            get {
                return ResourceManager.GetString("VolumesWhichAreLocatedOnThisDiskTemplate", resourceCulture);
            }
        }
    }
}
