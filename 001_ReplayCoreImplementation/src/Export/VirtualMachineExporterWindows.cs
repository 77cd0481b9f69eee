/*
 * Post-processes the volumes of a Windows virtual machine export. Each exported volume image is
 * locked and mounted writable at a temporary folder, and the Windows objects that need changing
 * (metadata files, registry hives, driver and inf folders) are copied to a temporary local folder,
 * edited there through the post-processor, and copied back. After the mount is released, the
 * blocks changed since the stored volume image are written into the exported volume by the virtual
 * machine builder, together with the byte ranges of the driver change log file. If the source set
 * holds no boot or system volume, the agent's boot and system volume images are added first. A
 * failed default mount can be retried once with other mount flags. Per-volume failures other than
 * timeouts are recorded on that volume's task completion source instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using System.Threading;
using Alphaleonis.Win32.Filesystem;
using Replay.Agent.Contracts.CoreCallback;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Contracts.CoreCallback;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Storage.Quota;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.PowerShellExecution;
using Replay.Common.Contracts.Security;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.TevoLib;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Contracts.Utilities;
using Replay.Common.Contracts.Utilities.DiskQuota;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Security;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Virtualization;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.CoreCallback;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Metadata;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation.Mounts;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Configuration;
using VirtualMachineParameters = Replay.Common.Contracts.Virtualization.VirtualMachineParameters;
using ClusterExtent = Replay.Common.Contracts.Win32Api.ClusterExtent;

namespace Replay.Core.Implementation.Export
{
    /// <summary>
    /// Export logic for windows RAW volumes
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "This is normal if a project being developed for a long time without any refactorings")]
    public sealed partial class VirtualMachineExporterWindows : VirtualMachineExporterBase
    {
        /// <summary>
        /// Static logger shared by all instances and by the static helpers below.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IP2VPostprocessor _postprocessor;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly IRecoveryPointStorageMetadataFactory _recoveryPointStorageMetadataFactory;
        private readonly IPowerShellConfigurationWriter _powerShellConfigurationWriter;
        private readonly ICoreCallbackConfigurationWriter _coreCallbackConfigurationWriter;
        private readonly ICoreCallbackServiceConfigurationFactory _coreCallbackServiceConfigurationFactory;
        private readonly IFileSystemCompatibilityValidator _fileSystemCompatibilityValidator;
        private readonly IMetadataCacheService _metadataCacheService;
        private readonly IWin32 _win32;
        /// <summary>
        /// When false, WriteAgentRegistrySettings skips only the core callback configuration; the
        /// PowerShell configuration step still runs.
        /// </summary>
        private readonly bool _writeAgentFailoverSettings;
        /// <summary>
        /// Read once from the "Export" configuration section; decides whether a Win32 or TevoLib
        /// failure of the default mount is retried with the filesystem and simple mount flags.
        /// </summary>
        private readonly bool _fallbackToVStor;
        private readonly IDiskQuotaControlFactory _diskQuotaControlFactory;

        /// <summary>
        /// Stores the dependencies; the shared ones go to the base class. The recovery point
        /// storage metadata factory goes to both, since AddBootSystemVolumeImages uses it here.
        /// </summary>
        public VirtualMachineExporterWindows(IRecoveryPointStorageMetadataFactory recoveryPointStorageMetadataFactory, IVirtualMachineBuilderFactory virtualMachineBuilderFactory,
            IVolumeBlockExportSelectorFactory volumeBlockExportSelectorFactory, IP2VPostprocessor postprocessor, IEnumerable<IVolumeImage> volumeImagesToExport, IVirtualMachineLocation location,
            ILocalMountFactory localMountFactory, IRecoveryPointsProvider recoveryPointsProvider, ICoreCallbackConfigurationWriter coreCallbackConfigurationWriter, IPowerShellConfigurationWriter powerShellConfigurationWriter, ICoreCallbackServiceConfigurationFactory coreCallbackServiceConfigurationFactory, IFileSystemCompatibilityValidator fileSystemCompatibilityValidator, IMetadataCacheService metadataCacheService,
            ICloudService cloudService, IVSphereService vsphereService, IWin32 win32, VirtualMachineParameters virtualMachineParameters, CancellationToken cancellationToken, bool writeAgentFailoverSettings, IAgent agent, IDiskQuotaControlFactory diskQuotaControlFactory, IConfigurationService config)
            : base(recoveryPointStorageMetadataFactory, virtualMachineBuilderFactory, volumeBlockExportSelectorFactory, volumeImagesToExport, location, localMountFactory, cloudService, vsphereService, virtualMachineParameters, cancellationToken, agent)
        {
            _postprocessor = postprocessor;
            _recoveryPointsProvider = recoveryPointsProvider;
            _powerShellConfigurationWriter = powerShellConfigurationWriter;
            _coreCallbackConfigurationWriter = coreCallbackConfigurationWriter;
            _coreCallbackServiceConfigurationFactory = coreCallbackServiceConfigurationFactory;
            _win32 = win32;
            _fileSystemCompatibilityValidator = fileSystemCompatibilityValidator;
            _metadataCacheService = metadataCacheService;
            _writeAgentFailoverSettings = writeAgentFailoverSettings;
            _recoveryPointStorageMetadataFactory = recoveryPointStorageMetadataFactory;
            // A new ExportConfiguration is the default when the setting is absent; the value is
            // read at construction, so later changes to the setting are not seen by this exporter.
            _fallbackToVStor = config.ReadSingleSettingOrDefault("Export", () => new ExportConfiguration()).FallbackToVStor;
            _diskQuotaControlFactory = diskQuotaControlFactory;
        }

        /// <summary>
        /// Perform post processing changes on VM
        /// </summary>
        protected override void PerformPostprocessingVolumesChanges(bool limitPostProcessingParallelism = false)
        {
            // One address for every local mount made in this pass.
            var replayServerAddress = IPAddress.Parse(LocalhostIp);

            // Triggers only when there is at least one source volume and none is flagged boot or
            // system; an empty source list adds nothing. Example: exporting only a data volume D:
            // adds the agent's boot and system volumes so the machine can start.
            if (SourceVolumes.Any() && SourceVolumes.All(x => !x.Metadata.IsBoot && !x.Metadata.IsSystem))
            {
                _logger.Warn("Source volumes contain no boot or system volume");
                // Runs before the per-volume post-processing loop below.
                AddBootSystemVolumeImages();
            }

            ForEachSourceVolume(sourceVolume =>
            {
                // The read-only mount is released before TryPostProcessVolume makes a writable
                // mount of the same image; nulling the field keeps later code from disposing it a
                // second time.
                if (sourceVolume.ReadOnlyMount != null)
                {
                    // no need to keep it readonly mounted
                    sourceVolume.ReadOnlyMount.Dispose();
                    sourceVolume.ReadOnlyMount = null;
                }
                PostProcessExportedVolume(sourceVolume, replayServerAddress);
            }, true, false);
        }

        /// <summary>
        /// True when either hypervisor check matches; the post-processing path uses it to skip
        /// agent-specific files and to choose the driver branch.
        /// </summary>
        private bool IsAgentless(IVolumeImage volumeImage)
        {
            return IsEsxiAgentless(volumeImage) || IsHyperVAgentless(volumeImage);
        }

        private bool IsHyperVAgentless(IVolumeImage volumeImage)
        {
            // A known agent type decides first; otherwise the header metadata type is checked, and
            // a null image or header gives false (&& binds tighter than ||).
            return Agent?.AgentType == AgentType.HyperVInstant || volumeImage != null && volumeImage.Header != null && volumeImage.Header.Metadata is AgentMetadataHyperVVirtualMachine;
        }

        private bool IsEsxiAgentless(IVolumeImage volumeImage)
        {
            return Agent?.AgentType == AgentType.ESXiInstant || volumeImage != null && volumeImage.Header != null && volumeImage.Header.Metadata is AgentMetadataEsxVirtualMachine;
        }

        /// <summary>
        /// Maps an absolute Windows path to the same relative path under a mount point. Example:
        /// mount point C:\mp\x and path C:\\Windows give C:\Windows after collapsing, then Windows
        /// after removing the root, then C:\mp\x\Windows.
        /// </summary>
        private static string GetPathOnMountPoint(string mountPoint, string pathOnVolumeImage)
        {
            // Collapses each run of backslashes to one, except a run that begins a \\?\ prefix
            // (the negative lookahead), then rewrites the NT-style \??\ prefix as \\?\.
            var reducedBackslashPath = Regex.Replace(pathOnVolumeImage, @"(?!\\\\\?\\)\\+", @"\").Replace("\\??\\", "\\\\?\\");
            // Removing the root and any leading backslashes keeps the remainder relative, so
            // Path.Combine below does not drop the mount point.
            var relativePath = reducedBackslashPath.Replace(Path.GetPathRoot(reducedBackslashPath), string.Empty).TrimStart('\\');
            return Path.Combine(mountPoint, relativePath);
        }

        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "AAVStor", Justification = "OK")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "AAVdisk", Justification = "OK")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It's intentional")]
        private void PostProcessExportedVolume(ExporterSourceVolume exporterSourceVolume, IPAddress replayServerAddress)
        {
            var volumeImage = exporterSourceVolume.VolumeImage;
            
            try
            {
                // The chain lock is held for the whole attempt, including a fallback retry made
                // inside the catch below.
                using (volumeImage.LockChain(VolumeImageLockPurposeFlags.ReadOnly | VolumeImageLockPurposeFlags.Export))
                {
                    try
                    {
                        // First attempt uses the default mount flags.
                        TryPostProcessVolume(replayServerAddress, volumeImage, exporterSourceVolume, MountFlags.Default);
                    }
                    catch (Exception ex)
                    {
                        // Predicate used directly and through AggregateException.Handle. It runs
                        // the retry itself and returns true only for a Win32 API or TevoLib error
                        // with the fallback setting on; every other case returns false, so the
                        // exception is rethrown.
                        Func<Exception, bool> shouldFallbackToVStorTry = e =>
                        {
                            if (e is Win32ApiFailedException || e is TevoLibraryErrorException)
                            {
                                _logger.DebugException(ex, "Failed to post-process volume using default, trying to use AAVStor.");
                                if (_fallbackToVStor)
                                {
                                    _logger.Debug("Start post processing using forced AAVStor");
                                    // If this retry throws, its exception leaves the predicate and
                                    // reaches the outer catch.
                                    TryPostProcessVolume(replayServerAddress, volumeImage, exporterSourceVolume, MountFlags.Filesystem | MountFlags.Simple);
                                    return true;
                                }
                            }
                            return false;
                        };

                        var aex = ex as AggregateException;
                        if (aex != null)
                        {
                            // Handle calls the predicate for each inner exception of the flattened
                            // aggregate, so each matching one triggers its own retry; inner
                            // exceptions for which it returns false are rethrown wrapped in a new
                            // AggregateException.
                            aex.Flatten().Handle(shouldFallbackToVStorTry);
                        }
                        else if (!shouldFallbackToVStorTry(ex))
                        {
                           // Rethrows the original exception with its stack; the outer catch below
                           // receives it.
                           throw;
                        }
                    }
                }
            }
            catch (TimeoutException)
            {
                // if timeout happens - escalate it as that's transient error and we want to retry job
                throw;
            }
            catch (Exception ex)
            {
                // The failure is recorded on the volume's worker task completion source instead of
                // being thrown, so this method returns normally.
                exporterSourceVolume.WorkerTaskCompletionSource.TrySetException(ex);

                _logger.ErrorException(ex, "Post processing failed with exception");
                _logger.Error("Post processing '{0}' for VM '{1}' was not successful", volumeImage.VolumeName.DisplayName, VirtualMachineLocation.Name);
            }
        }

        /// <summary>
        /// Step order matters: writable mount, quota disable, copy of the needed Windows objects to
        /// a local temp folder, edits, copy back, change log extents, dismount and removal of the
        /// mount folder, and only then writing the changed blocks through a fresh read-only mount.
        /// Volumes whose file system the core cannot handle are skipped without error.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "export is hard")]
        private void TryPostProcessVolume(IPAddress replayServerAddress, IVolumeImage volumeImage, ExporterSourceVolume exporterSourceVolume, MountFlags mountFlags)
        {
            if (CanPostProcessVolume(volumeImage))
            {
                // A unique folder under the base mount path; CleanupLocalMount removes it together
                // with the dismount.
                var mountPoint = GenerateMountPointPath(VirtualMachineExporterBase.MountPointBasePath);
                Directory.CreateDirectory(mountPoint);

                var localMount = MountVolumeImageLocally(volumeImage, mountPoint, replayServerAddress, mountFlags);

                // Stays empty for agentless images, so no quota ranges reach
                // WritePostprocessingChanges.
                var logicalExtents = Enumerable.Empty<ClusterExtent>();
                // Disposal runs in reverse order: quota revert, then the permissions helper, then
                // dismount and deletion of the mount folder.
                using (CleanupLocalMount(localMount, mountPoint))
                using (PermissionsHelper permissionsHelper = new PermissionsHelper())
                {
                    IDiskQuotaControl diskQuotaControl = _diskQuotaControlFactory.Create(localMount.MountedVolumeDisplayName);
                    // Quotas are disabled while files are written to the mounted volume; Revert
                    // restores the previous state when the inner using ends, before the
                    // permissions helper and the mount are disposed.
                    diskQuotaControl.QuotaState = QuotaState.Disable;
                    using (new DisposableAction(diskQuotaControl.Revert))
                    {
                        // Edits are made on a local temp copy; the using below deletes that copy
                        // even when an edit throws.
                        string onDiskMountPoint = PrepareOnDiskMountPointForPostProcessing(volumeImage, mountPoint, permissionsHelper);
                        using (CleanupOnDiskMountPoint(onDiskMountPoint))
                        {
                            // Agentless images get no metadata file update, change log file or
                            // agent registry settings.
                            if (!IsAgentless(volumeImage))
                            {
                                UpdateMetadataFile(volumeImage, onDiskMountPoint);
                                CreateDriverChangeLogFile(volumeImage, onDiskMountPoint);

                                // Registry settings are written only for the boot volume, which
                                // holds the copied SOFTWARE and SYSTEM hives.
                                if (exporterSourceVolume.Metadata.IsBoot)
                                {
                                    _logger.Debug("Writing agent registry settings");
                                    WriteAgentRegistrySettings(volumeImage, onDiskMountPoint, mountPoint);
                                }
                            }

                            // EC2 targets skip driver installation and boot sector geometry
                            // correction; the copy back below still runs.
                            if (!(VirtualMachineLocation is EC2VirtualMachineLocation))
                            {
                                // IsBootVolume also accepts agentless volumes that contain a
                                // Windows folder.
                                if (IsBootVolume(exporterSourceVolume, onDiskMountPoint))
                                {
                                    PostProcessBootVolume(volumeImage, onDiskMountPoint);
                                }

                                // Geometry correction works on the NTFS boot sector, so ReFS
                                // volumes are skipped.
                                if (exporterSourceVolume.Metadata.FileSystem == FileSystemType.ReFS)
                                {
                                    _logger.Info("Skipped disk geometry correction for volume with {0} file system", exporterSourceVolume.Metadata.FileSystem);
                                }
                                else
                                {
                                    CorrectDiskGeometry(exporterSourceVolume.Metadata, localMount.MountedVolume);
                                }
                            }

                            // Must run inside the temp folder's cleanup scope and while the
                            // writable mount is still mounted.
                            CopyPostProcessedDataBackToOriginalMountPoint(onDiskMountPoint, mountPoint, permissionsHelper);
                        }

                        if (!IsAgentless(volumeImage))
                        {
                            // Runs after the copy back, so the change log file created on the temp
                            // copy is read from the real volume; the flag enables extra access
                            // rights only for VSS-suitable volumes.
                            logicalExtents = GetDriverChangeLogFileLogicalExtents(volumeImage, !exporterSourceVolume.Metadata.IsNotSuitableForVss, mountPoint, permissionsHelper);
                        }
                    }
                }

                // Runs outside the using blocks, so the writable mount is already dismounted and
                // its folder deleted.
                WritePostprocessingChanges(exporterSourceVolume, logicalExtents);
            }
            else
            {
                _logger.Debug("Post-processing was skipped for volume '{0}' since the volume does not support it", volumeImage.VolumeName);
            }
        }

        /// <summary>
        /// Computes the blocks changed in the exported volume image against the stored volume image
        /// with the same agent, driver volume id, epoch and repository, and has the builder write
        /// them, with the quota byte ranges, into the target volume. Errors other than timeouts are
        /// recorded on the volume's completion source.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need to catch any exception")]
        private void WritePostprocessingChanges(ExporterSourceVolume exporterSourceVolume, IEnumerable<ClusterExtent> driverChangeLogFileLogicalExtents)
        {
            try
            {
                var volumeImage = exporterSourceVolume.VolumeImage;
                // Cloud images are resolved through the cloud lookup and others through the local
                // one; both use the same four keys.
                var baseVolumeImage = 
                    (volumeImage is ICloudVolumeImage)
                        ? _recoveryPointsProvider.FindCloudVolumeImage(volumeImage.AgentId, volumeImage.DriverVolumeId, volumeImage.EpochNumber, volumeImage.RepositoryId)
                        : _recoveryPointsProvider.FindVolumeImage(volumeImage.AgentId, volumeImage.DriverVolumeId, volumeImage.EpochNumber, volumeImage.RepositoryId);

                var diff = volumeImage.GetChangedBlocksSince(baseVolumeImage, true);

                var metadata = exporterSourceVolume.Metadata;
                // A new read-only mount of the image after post-processing, wrapped as a volume
                // for the builder.
                using (var readOnlyMount = volumeImage.MountReadOnly(true))
                using (var volume = new VolumeImageMountAsVolume(metadata, readOnlyMount))
                {
                    // Turns cluster extents into (byte offset, byte length) pairs. Example:
                    // 4096-byte clusters with an extent at cluster 10 of length 3 give (40960,
                    // 12288). The projection is lazy and is enumerated by the builder inside these
                    // using blocks.
                    var diskQuotaRange = driverChangeLogFileLogicalExtents.Select(e => new Tuple<ulong, ulong>(metadata.AllocationUnitSize*e.ClusterOffset, metadata.AllocationUnitSize*e.ClusterLength));
                    VirtualMachineBuilder.WritePostProcessingChangesToVolume(metadata, volume, diskQuotaRange, diff);
                }
            }
            catch (TimeoutException)
            {
                // if timeout happens - escalate it as that's transient error and we want to retry job
                throw;
            }
            catch (Exception ex)
            {
                exporterSourceVolume.WorkerTaskCompletionSource.TrySetException(ex);

                _logger.ErrorException(ex, "Writing post processing changes failed with exception");
                _logger.Error("Writing post processing changes on '{0}' for VM '{1}' was not successful", exporterSourceVolume.Metadata.Name.DisplayName, VirtualMachineLocation.Name);
            }
        }

        /// <summary>
        /// Returns a disposable that dismounts the mount if it is not null and still mounted, then
        /// deletes the mount folder recursively. A dismount failure is only logged and does not
        /// stop the folder deletion; a failure of the deletion itself leaves Dispose.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It's intentional")]
        private static DisposableAction CleanupLocalMount(ILocalMount mount, string mountPoint)
        {
            return new DisposableAction(() =>
            {
                if (mount != null && !mount.IsDismounted)
                {
                    try
                    {
                        mount.Dismount();
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorException(ex, "Failed to dismount writable mount for {0}", mount.VolumeImage.VolumeName.DisplayName);
                    }
                }

                if (Directory.Exists(mountPoint))
                {
                    Directory.Delete(mountPoint, true);
                }
            });
        }

        /// <summary>
        /// Returns a disposable that removes the temp folder; a null path or a missing folder is
        /// skipped, and any failure is only logged, so it does not replace an exception already
        /// leaving the using block.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It's intentional")]
        private DisposableAction CleanupOnDiskMountPoint(string mountPoint)
        {
            return new DisposableAction(() =>
            {
                if (mountPoint != null && Directory.Exists(mountPoint))
                {
                    try
                    {
                        DeleteOnDiskMountPoint(mountPoint);
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorException(ex, "Failed to delete mount point by path {0}", mountPoint);
                    }
                }
            });
        }

        /// <summary>
        /// For agentless images a volume also counts as boot when the core host's own Windows
        /// folder path, mapped under the mount point, exists there. Example: host Windows at
        /// C:\Windows checks &lt;mountPoint&gt;\Windows. Otherwise the metadata IsBoot flag
        /// decides.
        /// </summary>
        private bool IsBootVolume(ExporterSourceVolume exporterSourceVolume, string mountPoint)
        {
            if (IsAgentless(exporterSourceVolume.VolumeImage))
            {
                var windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                var pathOnVolumeImage = GetPathOnMountPoint(mountPoint, windowsFolder);
                if (Directory.Exists(pathOnVolumeImage))
                {
                    return true;
                }
            }
            return exporterSourceVolume.Metadata.IsBoot;
        }

        /// <summary>
        /// Delegates the boot sector change to the builder, using the mounted volume's name.
        /// </summary>
        private void CorrectDiskGeometry(IVolumeMetadata metadata, VolumeName mountPoint)
        {
            _logger.Debug("Correcting disk geometry in Ntfs boot sector for volume '{0}'", metadata.DisplayName);
            VirtualMachineBuilder.CorrectDiskGeometryOnBootSector(metadata, mountPoint);
        }

        /// <summary>
        /// Edits the Windows installation in the temp copy: registry disk cleanup, storage driver
        /// selection, SAN policy and halt on blue screen, in that order.
        /// </summary>
        private void PostProcessBootVolume(IVolumeImage volumeImage, string mountPoint)
        {
            _logger.Debug("Installing storage driver on boot volume with storage bus type {0}", VirtualMachineParameters.BusType);

            var windowsPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // The header's OS path wins; the host's own Windows path is used only when the header
            // has none.
            windowsPath = volumeImage.ReadHeader().Metadata.OSPath ?? windowsPath;

            try
            {
                // Only a Win32Exception from the registry cleanup is tolerated; other exception
                // types propagate to the caller.
                _postprocessor.CleanupDisksInRegistry(mountPoint, windowsPath);
            }
            catch (Win32Exception ex)
            {
                _logger.WarnException(ex, "Unable to cleanup disks in the registry");
            }

            // Only X64 counts as 64-bit; every other architecture takes the 32-bit driver path.
            var is64BitOs = VirtualMachineParameters.OperatingSystemArchitecture == ProcessorArchitecture.X64;

            // IDE boot is possible only on Hyper-V and VirtualBox targets.
            bool isIdeSupported = VirtualMachineLocation is IHyperVVirtualMachineLocation || VirtualMachineLocation is VirtualBoxVirtualMachineLocation;
            // On VirtualBox these three families need SCSI although IDE exists. Example:
            // VirtualBox with Windows2008 sets this to true, so the SCSI branch runs.
            var isScsiRequired = VirtualMachineLocation is VirtualBoxVirtualMachineLocation && (
                VirtualMachineParameters.OperatingSystemFamily == OperatingSystemFamily.Windows2003SbsOrServer ||
                VirtualMachineParameters.OperatingSystemFamily == OperatingSystemFamily.Windows2003RConServer ||
                VirtualMachineParameters.OperatingSystemFamily == OperatingSystemFamily.Windows2008);
            
            // Agent-based with usable IDE gets the IDE driver; agent-based otherwise gets the SCSI
            // driver for the requested bus type; agentless images go to the helper, which repeats
            // the same IDE test.
            if (isIdeSupported && !isScsiRequired && !IsAgentless(volumeImage))
            {
                _postprocessor.InstallVirtualIdeDriver(mountPoint, windowsPath);

                _logger.Debug(
                    "Installed virtual IDE driver for VM in location '{0}' with operating system family '{1}', architecture '{2}'",
                    VirtualMachineLocation, VirtualMachineParameters.OperatingSystemFamily, VirtualMachineParameters.OperatingSystemArchitecture);
            }
            else if (!IsAgentless(volumeImage))
            {
                _postprocessor.InstallVirtualScsiDriver(mountPoint, windowsPath, VirtualMachineParameters.OperatingSystemFamily, is64BitOs, VirtualMachineParameters.BusType);

                _logger.Debug(
                    "Installed virtual SCSI driver for VM in location '{0}' with operating system family '{1}', architecture '{2}'",
                    VirtualMachineLocation, VirtualMachineParameters.OperatingSystemFamily, VirtualMachineParameters.OperatingSystemArchitecture);

                
            }
            else
            {
                InstallVirtualScsiDriverForAgentlessIfNeeded(volumeImage, mountPoint, windowsPath, is64BitOs);
            }

            // Relies on enum order: families declared at or after Windows7 get the SAN policy.
            if (VirtualMachineParameters.OperatingSystemFamily >= OperatingSystemFamily.Windows7)
            {
                _logger.Debug("Setting SAN policy to online all");
                _postprocessor.SetSanPolicyOnlineAll(mountPoint, windowsPath);
            }

            _logger.Debug("Disabling reboots in the event of a BSOD on boot volume");
            // Runs for every boot volume that reaches this method.
            _postprocessor.SetHaltOnBlueScreen(mountPoint, windowsPath);
        }

        /// <summary>
        /// Finds the highest epoch number among all recovery point images of the same driver volume
        /// for this agent, and has the post-processor write it, with the exported image's epoch,
        /// into the volume's metadata file on the temp copy.
        /// </summary>
        private void UpdateMetadataFile(IVolumeImage volumeImage, string mountPoint)
        {
            var lastVolumeImage = volumeImage is ICloudVolumeImage
                ? _recoveryPointsProvider.QueryCloudRecoveryPoints(volumeImage.AgentAssociation.AgentId).Values.SelectMany(rp => rp.VolumeImages).Where(vi => vi.DriverVolumeId == volumeImage.DriverVolumeId).Max(vol => vol.EpochNumber)
                : _recoveryPointsProvider.QueryRecoveryPoints(volumeImage.AgentAssociation.AgentId, false, false).Values.SelectMany(rp => rp.VolumeImages).Where(vi => vi.DriverVolumeId == volumeImage.DriverVolumeId).Max(vol => vol.EpochNumber);

            _postprocessor.UpdateMetadataFile(mountPoint, volumeImage.DriverVolumeId, volumeImage.VolumeMetadata.FileSystem, volumeImage.EpochNumber, lastVolumeImage);
        }

        private void CreateDriverChangeLogFile(IVolumeImage volumeImage, string mountPoint)
        {
            // Creates the log file on the temp copy; its clusters are read later from the real
            // mount by GetDriverChangeLogFileLogicalExtents.
            _postprocessor.CreateLogFileForPostProcessingChangesInOfflineVolume(volumeImage.DriverVolumeId, mountPoint, volumeImage.VolumeMetadata.FileSystem);
        }

        /// <summary>
        /// Returns the clusters the change log file occupies on the mounted volume;
        /// WritePostprocessingChanges turns them into quota byte ranges. Access rights on the
        /// System Volume Information log files are adjusted first only for VSS-suitable volumes.
        /// </summary>
        private IEnumerable<ClusterExtent> GetDriverChangeLogFileLogicalExtents(IVolumeImage volumeImage, bool isSuitableForVss, string mountPoint, PermissionsHelper permissionsHelper)
        {
            if (isSuitableForVss)
            {
                EnableAccessPrivilegesForSystemVolumeInformationFolder(mountPoint, permissionsHelper);
            }

            return _postprocessor.GetLogFileAllocatedClustersInOfflineVolume(volumeImage.DriverVolumeId, mountPoint, volumeImage.VolumeMetadata.FileSystem);
        }

        private static void EnableAccessPrivilegesForSystemVolumeInformationFolder(string mountPoint, PermissionsHelper permissionsHelper)
        {
            // before deleting files in System Volume Information folder, it's required to set privileges for 
            // current user account and adjust access rights for shadow files and the folder itself
            using (Privileges.Enable(PrivilegeName.SE_BACKUP))
            using (Privileges.Enable(PrivilegeName.SE_RESTORE))
            using (Privileges.Enable(PrivilegeName.SE_MANAGE_VOLUME))
            using (Privileges.Enable(PrivilegeName.SE_TAKE_OWNERSHIP))
            {
                // Trimming the leading backslash keeps the name relative, giving
                // <mountPoint>\System Volume Information.
                var sysVolInfoPath = Path.Combine(mountPoint, "\\System Volume Information".Trim('\\'));
                // Same trimming, giving the pattern AALog_*.
                var logFilePattern = "\\AALog_".TrimStart('\\') + "*";

                // The access changes are made while the four privileges above are enabled and are
                // recorded in the shared permissions helper.
                permissionsHelper.AdjustAccessRightsIfNeeded(mountPoint, Directory.EnumerateFiles(sysVolInfoPath, logFilePattern).ToArray());
            }
        }

        /// <summary>
        /// Checks the image's file system against the core's summary metadata; an incompatible
        /// volume is logged and skipped by TryPostProcessVolume instead of failing the export.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "BackupVolumeImage", Justification = "it is class name")]
        private bool CanPostProcessVolume(IVolumeImage volumeImage)
        {
            var coreMetadata = _metadataCacheService.GetCoreSummaryMetadata();
            var isFileSystemCompatible = _fileSystemCompatibilityValidator.IsVolumeFileSystemCompatible(volumeImage.VolumeMetadata, coreMetadata, volumeImage.Metadata);

            if (!isFileSystemCompatible)
            {
                _logger.Warn("Volume '{0}' cannot be post-processed because it has file system '{1}' which is not supported by current OS", volumeImage.DisplayName, volumeImage.VolumeMetadata.FileSystem.ToLocalizedString());
            }

            return isFileSystemCompatible;
        }

        /// <summary>
        /// Two independent steps, each with its own catch, so a failure in one leaves the other
        /// step and the export running: the core callback configuration, only when enabled, and the
        /// PowerShell machine status configuration, only when its script exists on the image. Both
        /// write into the temp copy using the OS version, architecture and path from the image
        /// header.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That's correct")]
        private void WriteAgentRegistrySettings(IVolumeImage volumeImage, string onDiskMountPoint, string mountPoint)
        {
            var metadata = volumeImage.ReadHeader().Metadata;
            try
            {
                if (_writeAgentFailoverSettings)
                {
                    var coreCallbackServiceConfiguration = CreateCoreCallbackServiceConfiguration();
                    _coreCallbackConfigurationWriter.WriteConfiguration(onDiskMountPoint, coreCallbackServiceConfiguration, metadata.OSVersion, metadata.OSArchitecture, metadata.OSPath);
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Writing agent registry settings has failed. This does not fail entire export job, however failback/failover functionality will be unavailable for exported VM");
            }
            
            try
            {
                var powerShellConfiguration = new PowerShellConfiguration { MachineStatusInfo = MachineStatus.OnlineAsLive };
                // Removes the root from the scripts directory and combines the rest with the
                // writable mount and the script file name. Example: C:\Scripts has root C:\ of
                // length 3, leaving Scripts, so the path becomes <mountPoint>\Scripts\<script
                // name>.
                var scriptFilePath = Path.Combine(mountPoint, powerShellConfiguration.ScriptsDirectory.Substring(Path.GetPathRoot(powerShellConfiguration.ScriptsDirectory).Length), ScriptName.GetMachineStatusScript.GetDescription());

                // Checked on the writable mount, since the scripts folder is not among the objects
                // copied to the temp folder.
                if (File.Exists(scriptFilePath))
                {
                    _powerShellConfigurationWriter.WriteConfiguration(onDiskMountPoint, powerShellConfiguration, metadata.OSVersion, metadata.OSArchitecture, metadata.OSPath);
                }
                else
                {
                    _logger.Debug("Skip writing agent registry settings for power shell, since script {0} doesn't exist", scriptFilePath);
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Writing agent registry settings has failed. This does not fail entire export job, however power shell functionality will be unavailable for exported VM");
            }

        }

        private CoreCallbackServiceConfiguration CreateCoreCallbackServiceConfiguration()
        {
            return _coreCallbackServiceConfigurationFactory.Create();
        }

        /// <summary>
        /// Creates a unique temp folder and copies into it, at the same relative paths, the objects
        /// the later steps edit. Listed directories are recreated empty rather than copied; files
        /// are copied with overwrite; missing objects only log a warning with the last Win32 error.
        /// It also deletes a VirtualBox and Hyper-V specific DLL and the recorded shadow copy files
        /// directly on the writable mount. The caller must delete the returned folder.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Necessary")]
        [SuppressMessage("Microsoft.Interoperability", "CA1404:CallGetLastErrorImmediatelyAfterPInvoke", Justification = "I don't care")]
        private string PrepareOnDiskMountPointForPostProcessing(IVolumeImage volumeImage, string mountPoint, PermissionsHelper permissionsHelper)
        {
            var onDiskMountPoint = Path.Combine(Path.GetTempPath(), string.Format(CultureInfo.InvariantCulture, "ExportPostProcessing-{0}", Guid.NewGuid()));
            Directory.CreateDirectory(onDiskMountPoint);

            // The fallback name is the enum name Windows; the last segment of the header's OS path
            // replaces it, e.g. C:\WINNT gives WINNT.
            var windowsFolder = Environment.SpecialFolder.Windows.ToString();
            var header = volumeImage.ReadHeader();
            windowsFolder = Path.GetFileName(header.Metadata.OSPath) ?? windowsFolder;

            // The leading backslash is trimmed so the name stays relative when combined.
            var zerothClusterOfSysVolumeInfo = "\\System Volume Information".Trim('\\');
            _logger.Debug("System volume info dir is '{0}'", zerothClusterOfSysVolumeInfo);
            // All names are relative to the volume root, so each resolves both under the mount
            // point and under the temp folder.
            var fileSystemObjectNames = new[]
                                            {
                                                Path.Combine(zerothClusterOfSysVolumeInfo, "\\AAData.md".Trim('\\')),
                                                Path.Combine(zerothClusterOfSysVolumeInfo, "\\AAFailover.md".Trim('\\')),
                                                "Fat32VolumeMetadata.xml",
                                                "Fat32VolumeFileSystemStateSnapshot.xml",
                                                Path.Combine(windowsFolder, "System32\\config\\SOFTWARE"),
                                                Path.Combine(windowsFolder, "System32\\config\\SYSTEM"),
                                                Path.Combine(windowsFolder, "System32\\drivers"),
                                                Path.Combine(windowsFolder, "inf"),
                                                Path.Combine(windowsFolder, "System32\\{F750E6C3-38EE-11D1-85E5-00C04FC295EE}")
                                            };

            _logger.Debug("Objects to copy: '{0}'", string.Join(Environment.NewLine, fileSystemObjectNames));

            using (Privileges.Enable(PrivilegeName.SE_BACKUP))
            using (Privileges.Enable(PrivilegeName.SE_RESTORE))
            using (Privileges.Enable(PrivilegeName.SE_MANAGE_VOLUME))
            using (Privileges.Enable(PrivilegeName.SE_TAKE_OWNERSHIP))
            {
                // Rights are adjusted before copying so the objects can be read; the helper
                // records this, which later turns on the full-control hook during the copy back.
                permissionsHelper.AdjustAccessRightsIfNeeded(mountPoint, fileSystemObjectNames);

                foreach (var fileSystemObjectName in fileSystemObjectNames)
                {
                    var originalPath = Path.Combine(mountPoint, fileSystemObjectName);
                    var newPath = Path.Combine(onDiskMountPoint, fileSystemObjectName);

                    _logger.Debug("Original path: '{0}', new path: '{1}'", originalPath, newPath);

                    // Directories are only created empty here; what the post-processor writes into
                    // them is copied back later.
                    if (Directory.Exists(originalPath))
                    {
                        Directory.CreateDirectory(newPath);
                        _logger.Debug("Directory '{0}' created", newPath);
                    }
                    else if (File.Exists(originalPath))
                    {
                        _logger.Debug("File '{0}' exists", originalPath);

                        var directoryName = Path.GetDirectoryName(newPath);
                        if (directoryName != null && !Directory.Exists(directoryName))
                        {
                            Directory.CreateDirectory(directoryName);
                        }

                        File.Copy(originalPath, newPath, true);

                        _logger.Debug("File '{0}' has been successfully copied to '{1}'", originalPath, newPath);
                    }
                    else
                    {
                        _logger.Warn("File system object '{0}' does not exist. Win32Error:'{1}'",
                            originalPath, Marshal.GetLastWin32Error());
                    }
                }

                // Agentless images copy the whole config folder, not only the SOFTWARE and SYSTEM
                // hives.
                if (IsAgentless(volumeImage))
                {
                    var pathOnVolumeImage = @"System32\config";

                    permissionsHelper.AdjustAccessRightsIfNeeded(mountPoint, new [] {pathOnVolumeImage});
                    var originalPath = Path.Combine(windowsFolder, pathOnVolumeImage);
                    CopyDirectory(Path.Combine(mountPoint, originalPath),Path.Combine(onDiskMountPoint, originalPath));
                }

                // Only for VirtualBox and Hyper-V targets; the file is deleted on the writable
                // mount, not in the temp copy.
                if (VirtualMachineLocation is VirtualBoxVirtualMachineLocation ||
                    VirtualMachineLocation is HyperVVirtualMachineLocation)
                {
                    var filePath = Path.Combine(mountPoint, windowsFolder, "System32\\VMUpgradeAtShutdownWXP.dll");
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                        _logger.Debug("The file '{0}' has been removed", filePath);
                    }
                }

                // Failures while deleting shadow copy files are logged as warnings and do not stop
                // the preparation.
                try
                {
                    RemoveVssFiles(volumeImage, mountPoint, zerothClusterOfSysVolumeInfo);
                }
                catch (Exception ex)
                {
                    _logger.WarnException(ex, "Unable to remove redundant vss file(s)");
                }
                
            }

            return onDiskMountPoint;
        }

        /// <summary>
        /// Copies a directory tree by first listing all subdirectories and files, then creating the
        /// subdirectories and copying the files with overwrite. A missing source returns without
        /// error; the first failure is logged with the item being processed and rethrown. Target
        /// paths are formed by replacing the source prefix with the target path.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It's ok here!")]
        private static void CopyDirectory(string originalPath, string newPath)
        {
            if (!Directory.Exists(originalPath))
            {
                _logger.Debug("Unable to copy directory from: '{0}', to: '{1}'. Source directory does not exists.", originalPath, newPath);
                return;
            }

            _logger.Debug("Copy directory from: '{0}', to: '{1}'", originalPath, newPath);
            // Holds the item being processed so the log shows where the copy stopped.
            string currentPath = String.Empty;
            try
            {
                if (!Directory.Exists(newPath))
                {
                    currentPath = newPath;
                    Directory.CreateDirectory(newPath);    
                }
                
                var directoriesList = new List<string>();
                var filesList = new List<string>();
                GetDirectoriesAndFiles(originalPath, directoriesList, filesList);
                foreach (string d in directoriesList)
                {
                    currentPath = d;
                    Directory.CreateDirectory(d.Replace(originalPath, newPath));
                }

                foreach (string s in filesList)
                {
                    currentPath = s;
                    File.Copy(s, s.Replace(originalPath, newPath), true);
                }
            }
            catch (Exception ex)
            {
                _logger.WarnException(ex, "Unable to copy directory from: '{0}', to: '{1}'. Failed at: {2}.", originalPath, newPath, currentPath);
                throw;
            }
        }

        /// <summary>
        /// Walks the tree depth first with an explicit stack instead of recursion, appending each
        /// folder's subfolders and files to the lists. A folder whose subfolders cannot be listed
        /// still has its files collected, but its subtree is not entered; file-listing errors are
        /// logged and skipped, so unreadable parts are left out of the result.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It's ok here!")]
        private static void GetDirectoriesAndFiles(string dirPath, List<string> directoriesList, List<string> filesList)
        {
            if (!Directory.Exists(dirPath))
            {
                return;
            }

            var dirs = new Stack<string>();

            dirs.Push(dirPath);
            while (dirs.Count > 0)
            {
                string currentDir = dirs.Pop();
                
                try
                {
                    var directories = Directory.GetDirectories(currentDir, "*.*", System.IO.SearchOption.TopDirectoryOnly);
                    foreach (string d in directories)
                    {
                        dirs.Push(d);
                    }

                    directoriesList.AddRange(directories);
                }
                catch (Exception ex)
                {
                    _logger.WarnException(ex, ex.Message);
                    try
                    {
                        GetFiles(currentDir, filesList);
                    }
                    catch (Exception e)
                    {
                        _logger.WarnException(e, e.Message);
                    }

                    // Skips the second GetFiles below, which would list the same folder again.
                    continue;
                }

                try
                {
                    GetFiles(currentDir, filesList);
                }
                catch (Exception ex)
                {
                    _logger.WarnException(ex, ex.Message);
                }
            }
        }

        /// <summary>
        /// Lists only the files directly in the folder; subfolders are reached through the stack in
        /// the caller.
        /// </summary>
        private static void GetFiles(string dirPath, List<string> filesList)
        {
            var files = Directory.GetFiles(dirPath, "*.*", System.IO.SearchOption.TopDirectoryOnly);
            filesList.AddRange(files);
        }

        /// <summary>
        /// Deletes, from the System Volume Information folder on the mount, files named like the
        /// paths stored in the image's "shadowCopyFiles" custom metadata. Only the file name of
        /// each stored path is used, null entries are skipped and absent files are ignored.
        /// </summary>
        private static void RemoveVssFiles(IVolumeImage volumeImage, string mountPoint, string sysVolInfoDir)
        {
            var files = volumeImage.ReadCustomMetadata<ShadowCopyFilesCollection>("shadowCopyFiles");
            var sysVolPath = Path.Combine(mountPoint, sysVolInfoDir);

            foreach (string path in files)
            {
                if (path == null)
                    continue;

                var file = Path.Combine(sysVolPath, Path.GetFileName(path));
                if (File.Exists(file))
                {
                    File.Delete(file);
                    _logger.Debug("The file '{0}' has been removed", file);
                }
            }
        }

        /// <summary>
        /// Copies the temp folder's content over the writable mount. When any permissions were
        /// adjusted during preparation, each copied destination file is given full control. Any
        /// copy error is rethrown from the event handler, which ends the job with an error.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Necessary")]
        private void CopyPostProcessedDataBackToOriginalMountPoint(string onDiskMountPoint, string mountPoint, PermissionsHelper permissionsHelper)
        {
            var directoryHelper = new DirectoryHelper(_win32);

            if (permissionsHelper.WereAnyPermissionsAdjusted)
            {
                directoryHelper.OnCopyFile += (sender, args) =>
                {
                    _logger.Debug("Adjust copy back rights for target file '{0}'", args.DestinationFile);
                    permissionsHelper.AdjustAccessRights(args.DestinationFile, null, FileSystemRights.FullControl);
                };
            }

            // in case of copy failure, exception wil be thrown and export job will finish with error
            directoryHelper.OnCopyFileError += (sender, args) => { throw args.Exception; };

            // Copy files back
            directoryHelper.CopyDirectory(Path.Combine(onDiskMountPoint, "*"), mountPoint, CancellationToken, null, true);
        }

        /// <summary>
        /// Removes the temp folder through the same Win32 wrapper that DirectoryHelper uses for the
        /// copy back.
        /// </summary>
        private void DeleteOnDiskMountPoint(string onDiskMountPoint)
        {
            var directoryHelper = new DirectoryHelper(_win32);
            directoryHelper.RemoveDirectory(onDiskMountPoint);
        }

        /// <summary>
        /// For each candidate from FindBootSystemVolumeImages, reads its volume metadata from one
        /// storage metadata built for all candidates, and adds it to the builder only when its
        /// custom metadata can be read, every disk it spans is a source disk by number, and no
        /// source volume has the same volume name. Example: a system volume on disk 0 when only
        /// disk 1 is exported is skipped.
        /// </summary>
        private void AddBootSystemVolumeImages()
        {
            var bootSystemVolumeImages = FindBootSystemVolumeImages();

            if (bootSystemVolumeImages.Any())
            {
                // The first candidate's metadata is the reference for building the storage
                // metadata of all candidates.
                var metadataFile = _recoveryPointStorageMetadataFactory.GetStorageMetadata(bootSystemVolumeImages, bootSystemVolumeImages.First().Metadata);

                foreach (var bootSystemVolumeImage in bootSystemVolumeImages)
                {
                    var volumeMetadata = metadataFile.GetMetadataForVolumeImage(bootSystemVolumeImage);
                    if (!VolumeCustomMetadataExists(volumeMetadata))
                        continue;

                    // Each disk of the candidate must satisfy every predicate in this list; the
                    // single one matches disk numbers against the source disks.
                    var diskMatchPredicates = new Func<IDiskMetadata, bool>[]
                    {
                        dm => SourceDisks.Any(sd => sd.Metadata.Number == dm.Number)
                    };
                    var allDisksMatch = volumeMetadata.Disks.All(dm => diskMatchPredicates.All(p => p(dm)));
                    if(!allDisksMatch)
                        continue;
                    if(SourceVolumes.Any(x => x.Metadata.VolumeImage.VolumeName == volumeMetadata.VolumeImage.VolumeName))
                        continue;

                    _logger.Debug("{0}volume {1} will be added to exported virtual machine {2} to make it bootable", (volumeMetadata.IsBoot ? "Boot " : string.Empty) + (volumeMetadata.IsSystem ? "System " : string.Empty), volumeMetadata.DisplayName, VirtualMachineLocation.Name);
                    VirtualMachineBuilder.AddVolume(volumeMetadata);
                }
            }
        }

        /// <summary>
        /// Collects boot and system volume images from all recovery points of the agent of the
        /// first source volume, limited to simple volumes. Returns at most two images, keyed by
        /// volume name, so a volume that is both boot and system appears once. Empty when there are
        /// no source volumes or no matches.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "ok")]
        private IEnumerable<IVolumeImage> FindBootSystemVolumeImages()
        {
            Dictionary<VolumeName, IVolumeImage> rv = new Dictionary<VolumeName, IVolumeImage>();

            var sourceVolume = SourceVolumes.FirstOrDefault();
            if (sourceVolume != null)
            {
                var agentId = sourceVolume.VolumeImage.AgentAssociation.AgentId;
                // The cloud query also skips null recovery points, null images and images without
                // metadata.
                var volumeImages = sourceVolume.VolumeImage is ICloudVolumeImage
                    ? _recoveryPointsProvider.QueryCloudRecoveryPoints(agentId).Values
                        .Where(x => x != null)
                        .SelectMany(rp => rp.VolumeImages
                            .Where(x => x != null && x.VolumeMetadata != null && (x.VolumeMetadata.IsBoot || x.VolumeMetadata.IsSystem) && x.VolumeMetadata.IsSimple)
                            .OrderByDescending(x => x.UtcCreatedTimestamp))
                        .ToArray()
                    : _recoveryPointsProvider.QueryRecoveryPoints(agentId, true, false).Values
                        .SelectMany(rp => rp.VolumeImages
                            .Where(x => (x.VolumeMetadata.IsBoot || x.VolumeMetadata.IsSystem) && x.VolumeMetadata.IsSimple)
                            .OrderByDescending(x => x.UtcCreatedTimestamp))
                        .ToArray();
                
                if (volumeImages.Any())
                {
                    // The first match in that flattened order is taken for each role.
                    var bootVolume = volumeImages.FirstOrDefault(x => x.VolumeMetadata.IsBoot);
                    var systemVolume = volumeImages.FirstOrDefault(x => x.VolumeMetadata.IsSystem);

                    // add the boot volume image into the list
                    if (bootVolume != null)
                    {
                        rv.Add(bootVolume.VolumeName, bootVolume);
                    }

                    // add the system volume image into the list if it is not duplicated
                    if (systemVolume != null && !rv.ContainsKey(systemVolume.VolumeName))
                    {
                        // The ContainsKey check avoids the ArgumentException Dictionary.Add throws
                        // when boot and system are the same volume.
                        rv.Add(systemVolume.VolumeName, systemVolume);
                    }
                }
            }

            return rv.Values;
        }

        /// <summary>
        /// Any exception counts as no custom metadata and is logged at trace level, so
        /// AddBootSystemVolumeImages skips that candidate.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is intentional. An exception here should not interfere with the caller")]
        private bool VolumeCustomMetadataExists(IVolumeMetadata volumeMetadata)
        {
            try
            {
                return VirtualMachineBuilder.GetVolumeCustomMetadata(volumeMetadata) != null;
            }
            catch (Exception ex)
            {
                _logger.TraceException(ex, "Error getting volume custom metadata for volume '{0}'", volumeMetadata.DisplayName);
                return false;
            }
        }

        /// <summary>
        /// An agentless image comes from a virtual machine whose Windows already boots from the disks its
        /// hypervisor gave it; it needs the virtual SCSI driver only where the target boots it from SCSI
        /// (the targets without IDE, and VirtualBox for the systems that take SCSI there).
        /// </summary>
        private void InstallVirtualScsiDriverForAgentlessIfNeeded(IVolumeImage volumeImage, string mountPoint, string windowsPath, bool is64BitOs)
        {
            // Repeats the test in PostProcessBootVolume, so both agree on which targets boot from
            // IDE.
            bool isIdeSupported = VirtualMachineLocation is IHyperVVirtualMachineLocation || VirtualMachineLocation is VirtualBoxVirtualMachineLocation;
            var isScsiRequired = VirtualMachineLocation is VirtualBoxVirtualMachineLocation && (
                VirtualMachineParameters.OperatingSystemFamily == OperatingSystemFamily.Windows2003SbsOrServer ||
                VirtualMachineParameters.OperatingSystemFamily == OperatingSystemFamily.Windows2003RConServer ||
                VirtualMachineParameters.OperatingSystemFamily == OperatingSystemFamily.Windows2008);

            // Example: a Hyper-V target with Windows2008 has IDE and needs no SCSI (that rule is
            // VirtualBox only), so no driver is installed.
            if (isIdeSupported && !isScsiRequired)
            {
                _logger.Debug("Agentless volume '{0}' boots from IDE in location '{1}'; no storage driver installed", volumeImage.DisplayName, VirtualMachineLocation);
                return;
            }

            // Uses the same arguments as the agent-based SCSI branch in PostProcessBootVolume.
            _postprocessor.InstallVirtualScsiDriver(mountPoint, windowsPath, VirtualMachineParameters.OperatingSystemFamily, is64BitOs, VirtualMachineParameters.BusType);

            _logger.Debug(
                "Installed virtual SCSI driver for agentless VM in location '{0}' with operating system family '{1}', architecture '{2}'",
                VirtualMachineLocation, VirtualMachineParameters.OperatingSystemFamily, VirtualMachineParameters.OperatingSystemArchitecture);
        }
    }
}
