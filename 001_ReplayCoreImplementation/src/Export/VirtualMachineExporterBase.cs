using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.Azure;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.VolumesAndDisksWorker;
using Replay.Common.Implementation.TaskParallelLibraryExtensions;
using Replay.Common.Implementation.VolumesAndDisksWorker;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation.Mounts;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Implementation.Export
{
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Appeared after migration to latest CA")]
	public abstract class VirtualMachineExporterBase : VolumesAndDisksWorker<ExporterSourceDisk,ExporterSourceVolume>, IVirtualMachineExporter
	{
		// This is the IP that is responsible for exposing the local machine.
		protected const string LocalhostIp = "127.0.0.1";

		/// <summary>
		/// Maximum number of location-name characters used in a mount point folder name.
		/// </summary>
		protected const int LocationNameTruncationLength = 20;

		// Handles SRR-vs.-chain logic and returns us a metadata that we can use no matter what images or volumes passed in.
		private readonly IRecoveryPointStorageMetadataFactory _recoveryPointStorageMetadataFactory;
		private readonly IVirtualMachineBuilderFactory _virtualMachineBuilderFactory;
		private readonly IVolumeBlockExportSelectorFactory _volumeBlockExportSelectorFactory;
		private readonly IEnumerable<IVolumeImage> _volumeImagesToExport;
		private readonly ICloudService _cloudService;

		private readonly ILocalMountFactory _localMountFactory;
		private readonly object _mountLock = new object();
		private readonly IVSphereService _vsphereService;
		private IRecoveryPointStorageMetadata _recoveryPointStorageMetadata;
		private IVolumeBlockExportSelector _volumeBlockExportSelector;

		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		protected VirtualMachineExporterBase(IRecoveryPointStorageMetadataFactory recoveryPointStorageMetadataFactory,
			IVirtualMachineBuilderFactory virtualMachineBuilderFactory, IVolumeBlockExportSelectorFactory volumeBlockExportSelectorFactory,
			IEnumerable<IVolumeImage> volumeImagesToExport, IVirtualMachineLocation location, ILocalMountFactory localMountFactory, ICloudService cloudService, IVSphereService vsphereService,
			VirtualMachineParameters virtualMachineParameters, CancellationToken cancellationToken, IAgent agent)
			: base(cancellationToken)
		{
			_recoveryPointStorageMetadataFactory = recoveryPointStorageMetadataFactory;
			_virtualMachineBuilderFactory = virtualMachineBuilderFactory;
			_volumeBlockExportSelectorFactory = volumeBlockExportSelectorFactory;
			_volumeImagesToExport = volumeImagesToExport;
			VirtualMachineLocation = location;
			_localMountFactory = localMountFactory;
			VirtualMachineParameters = virtualMachineParameters;
			_cloudService = cloudService;
			_vsphereService = vsphereService;
			Agent = agent;
		}

		/// <summary>
		/// Reads 0 until Prepare has set the builder, and again after Dispose.
		/// </summary>
		public override ulong TotalBytesToProcess => VirtualMachineBuilder == null ? 0 : VirtualMachineBuilder.TotalBytesToProcess;

		public override ulong TotalBytesProcessed => VirtualMachineBuilder == null ? 0 : VirtualMachineBuilder.TotalBytesProcessed;

		public override IDictionary<VolumeName, VolumeExportStatus> VolumesStatus
		{
			get 
			{
				// Falls back to base before Prepare and after Dispose.
				return (VirtualMachineBuilder != null) ? VirtualMachineBuilder.VolumesStatus : base.VolumesStatus;
			}
		}

		/// <summary>
		/// The default base folder for export mount points, under the common application data
		/// folder.
		/// </summary>
		protected static string MountPointBasePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RalriDor", "ExportMounts");

		protected IVirtualMachineLocation VirtualMachineLocation { get; private set; }

		protected IAgent Agent { get; private set; }

		protected IVirtualMachineBuilder VirtualMachineBuilder { get; private set; }

		protected VirtualMachineParameters VirtualMachineParameters { get; private set; }

		[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Postprocessing", Justification = "What kind of Hungarian notation do you see here?")]
		protected abstract void PerformPostprocessingVolumesChanges(bool limitPostProcessingParallelism = false);

		[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "I din't introduce additional coupling")]
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It's intentional")]
		public override void Prepare()
		{
			// At least one volume image is required, or First throws InvalidOperationException.
			// The first image's agent metadata is used for the whole export.
			AgentMetadata agentMetadata = _volumeImagesToExport.First().Metadata;

			_recoveryPointStorageMetadata = _recoveryPointStorageMetadataFactory.GetStorageMetadata(_volumeImagesToExport, agentMetadata);

			// Add all managed volumes/disks to the exporter.
			foreach (var volumeImage in _volumeImagesToExport)
			{
				// Add this set of volumes (the ones exposed by this image)...
				IRecoveryPointVolumeMetadata metadata = _recoveryPointStorageMetadata.GetMetadataForVolumeImage(volumeImage);
				// base is called because this class's AddVolume override always throws
				// NotSupportedException.
				base.AddVolume(metadata);

				// ...and this set of disks (same story)...
				// This way there's only one new disk added every time and we expliclty ignore any duplicates among multiple backup batches.
				foreach (IDiskMetadata diskMetadata in metadata.Disks)
				{
					// Disks are deduplicated by disk number. When several images carry the same
					// disk, the first one seen is kept.
					if (SourceDisks.All(d => d.Metadata.Number != diskMetadata.Number))
					{
						// base is called because this class's AddDisk override always throws
						// NotSupportedException.
						base.AddDisk(diskMetadata);
					}
				}
			}

			CloudCredentials cloudCredentials = null;

			var ec2Location = VirtualMachineLocation as IEC2VirtualMachineLocation;
			if (ec2Location != null)
			{
				// Guid.Parse throws FormatException for an id that is not a GUID. This happens
				// before the attach attempt, so Prepare fails outright.
				CloudAccount cloudAccount = _cloudService.GetCloudAccount(Guid.Parse(ec2Location.CloudAccountId), false);
				if (cloudAccount != null && cloudAccount.CloudType == CloudType.AmazonEC2)
				{
					// Credentials stay null when the account is missing or belongs to another
					// cloud type.
					cloudCredentials = cloudAccount.Credentials;
				}
			}

			var vsphereLocation = VirtualMachineLocation as IVmwareEsxVirtualMachineLocation;
			if (vsphereLocation != null)
			{
				// This sets the transport on the shared location object itself, so it applies to
				// the builder created from it below.
				vsphereLocation.PreferredTransport = _vsphereService.ReadConfiguration().PreferredTransportForExport;
			}

			var azureLocation = VirtualMachineLocation as IWindowsAzureVirtualMachineLocation;
			if (azureLocation != null)
			{
				CloudAccount cloudAccount = _cloudService.GetCloudAccount(azureLocation.DisksLocation.CloudAccountId, false);
				if (cloudAccount != null && cloudAccount.CloudType == CloudType.AzureCloud)
				{
					cloudCredentials = cloudAccount.Credentials;
				}
			}

			// For crash recovery, attaching should be the default workflow.
			// An exception while attaching indicates that this is not a crashed export so we can continue in the normal flow.
			try
			{
				_logger.Debug("Trying to attach to VM {0}. If this path doesn't exist or there's a problem with it, will fall back to a create", this.VirtualMachineLocation.Description);

				VirtualMachineBuilder = _virtualMachineBuilderFactory.Attach(CancellationToken, VirtualMachineLocation, VirtualMachineParameters, agentMetadata, cloudCredentials);

				// Only Hyper-V and VirtualBox targets drop partly written disks after an attach.
				// Other targets keep their existing disks.
				if (VirtualMachineLocation is IHyperVVirtualMachineLocation || VirtualMachineLocation is VirtualBoxVirtualMachineLocation)
				{
					// These hypervisors do not do delta export, i.e. they need full disks exported.
					// Therefore if we are attaching to existing exported disks, and export crashes 
					// during a disk export, the disk should be deleted and re-exported.
					// This also applies to VirtualBox disks.
					VirtualMachineBuilder.DeleteCorruptedDisks();
				}
			}
			catch (Exception exc)
			{
				_logger.DebugException(exc, "Attach failed with exception");

				// Sometimes the Attach flow throws a different exception (e.g. can't start) even if the machine is busy (e.g. exporting). In that case, just pass that on.
				TryExtractAndThrowInnerException<HyperVExportCannotStartException>(exc);
				TryExtractAndThrowInnerException<VirtualMachineIsOnlineException>(exc);

				_logger.Debug("Attach to VM {0} was not successful; assuming target path either does not exist or does not contain a previously exported VM", VirtualMachineLocation.Description);

				// We are performing a standard by design flow. e.g. we are not trying to resume a failed export.
				// Even if agent already exported some volumes, we are exporting them again.
				VirtualMachineBuilder = _virtualMachineBuilderFactory.Create(CancellationToken, VirtualMachineLocation, VirtualMachineParameters, agentMetadata, cloudCredentials);
			}

			// Always take a snapshot at the beginning of an export session
			// Even if the VM has no existing snapshots, we still need to identify this one as the newest/latest one so that 
			//    a subsequent (ie, 'next') export can correctly identify this one as the one to use as the base
			VirtualMachineBuilder.ClearSnapshot();
			// Mounting must come before block selection, because the selector and builder receive
			// each volume's ReadOnlyMount. The selector must also exist before
			// SelectBlocksToExport uses it.
			MountVolumeImages();
			CreateBlockExportSelector();
			SelectBlocksToExport();

			_logger.Debug("Preparing VM builder");
			// The builder is prepared only after every volume and disk has its blocks or sectors
			// set.
			VirtualMachineBuilder.Prepare();
		}

		/// <summary>
		/// Volumes are added only by Prepare, from the images given to the constructor.
		/// </summary>
		public override void AddVolume(IVolumeMetadata volumeMetadata)
		{
			throw new NotSupportedException(ExportLocalization.VirtualMachineExporterDoesNotSupportManualVolumeAdding);
		}

		/// <summary>
		/// Disks are added only by Prepare, from the image metadata.
		/// </summary>
		public override void AddDisk(IDiskMetadata diskMetadata)
		{
			throw new NotSupportedException(ExportLocalization.VirtualMachineExporterDoesNotSupportManualDiskAdding);
		}

		public void CleanUp()
		{
			// Requires Prepare to have set the builder and Dispose not to have run.
			VirtualMachineBuilder.RemoveMachine();
		}

		public override AggregateException GetFaultExceptions()
		{
			var exporterException = base.GetFaultExceptions();
			if (VirtualMachineBuilder != null)
			{
				var builderException = VirtualMachineBuilder.GetFaultExceptions();

				// Union drops repeats, so an exception instance reported by both this worker and
				// the builder is listed once.
				return new AggregateException(exporterException.InnerExceptions.Union(builderException.InnerExceptions));
			}
			else
			{
				return exporterException;
			}
		}

		protected override void RunWorker()
		{
			// Clear out all the custom metadata for the disks and volumes being exported
			ClearCustomMetadata();

			// Custom metadata is cleared before Start. If the export stops before
			// UpdateCustomMetadata, a later attach then reads no metadata for these items rather
			// than values that no longer match the disks.
			VirtualMachineBuilder.Start();

			try
			{
				_logger.Debug("Waiting for VM builder to finish...");
				// Wait with the token throws OperationCanceledException when the token is
				// canceled, and that exception is not caught below. Only a faulted or canceled
				// builder task arrives here as an AggregateException.
				VirtualMachineBuilder.WorkerTask.Wait(CancellationToken);
				_logger.Debug("VM builder done.  Cancelled: {0}.", CancellationToken.IsCancellationRequested);

				// Order matters. Builder faults are copied onto the exporter tasks first so that
				// CascadeFailures sees them. Cascading comes before UpdateCustomMetadata so that
				// cascaded items get no new metadata. CompleteTasks comes after both because
				// TrySetResult does nothing on a task that is already faulted or canceled. Results
				// are logged last, once every status is final.
				UpdateExporterTasksWithWorkerTaskResults();
				CascadeFailures();

				UpdateCustomMetadata();
				PostProcessExportedDisks();

				CompleteTasks();
				OutputExportResults();
			}
			catch (AggregateException e)
			{
				// We either:
				// 1.) The VirtualMachineBuilder failed.  Eh.
				// 2.) VirtualMachineBuilder attempted to exit early before WaitAll on AllTasksCompletionSource and threw a ChildTaskFailedException to
				//     trigger its "finally" clause.  This should implicitly cancel/fail everything else since we won't be able to transfer the data.
				// In either case, just rethrow the exception.  Log it, though, since it will kill the thread otherwise and we'll never see it.
				bool cancelled = VirtualMachineBuilder.WorkerTask.IsCanceled;

				// If the builder task was canceled but the token was not,
				// ThrowIfCancellationRequested does nothing. The AggregateException is then
				// rethrown without being logged.
				if (cancelled)
				{
					// But, IMPORTANT - since we might have called this worker by reflecting cancelation down the line all the way from he agent 
					// end users cancel a VM export task, even if our code in here did not initiate the cancelation request, we will throw
					// the OperationCanceledException.  This is how it is expected to unwind.
					CancellationToken.ThrowIfCancellationRequested();
				}
				else
				{
					_logger.ErrorException(e, "Export worker failed");
				}

				throw;
			}
		}

		protected override ExporterSourceVolume CreateSourceVolume(IVolumeMetadata volumeMetadata)
		{
			// The cast requires recovery point metadata, which is what Prepare passes through
			// base.AddVolume.
			return new ExporterSourceVolume((IRecoveryPointVolumeMetadata) volumeMetadata);
		}

		protected override ExporterSourceDisk CreateSourceDisk(IDiskMetadata diskMetadata)
		{
			// The cast requires recovery point metadata, which is what Prepare passes through
			// base.AddDisk.
			return new ExporterSourceDisk((IRecoveryPointDiskMetadata) diskMetadata);
		}

		protected override void Dispose(bool disposing)
		{
			if (VirtualMachineBuilder != null)
			{
				VirtualMachineBuilder.Dispose();
				// Clearing the reference makes a second Dispose skip the builder.
				VirtualMachineBuilder = null;
			}

			if (_volumeBlockExportSelector != null)
			{
				_volumeBlockExportSelector.Dispose();
				_volumeBlockExportSelector = null;
			}

			base.Dispose(disposing);
		}

		protected virtual void MountVolumeImage(ExporterSourceVolume exporterSourceVolume)
		{
			// Just get an exposable mount object back.
			_logger.Debug("Mounting '{0}'", exporterSourceVolume.VolumeImage.DisplayName);

			// Mounts are serialized with the same lock that MountVolumeImageLocally uses.
			lock (_mountLock)
			{
				exporterSourceVolume.ReadOnlyMount = exporterSourceVolume.VolumeImage.MountReadOnly();
			}
		}

		// This is broken out here so that we can reuse the mounting functionality elsewhere
		protected ILocalMount MountVolumeImageLocally(IVolumeImage volumeImage, string mountPoint, IPAddress replayServerAddress, MountFlags mountFlags)
		{
			try
			{
				lock (_mountLock)
				{
					return _localMountFactory.Mount(
						replayServerAddress, 
						volumeImage, 
						0,
						mountFlags, 
						mountPoint,
						"NEGOTIATE",
						null,
						CancellationToken);
				}
			}
			catch (MultipleConcurrentWritableMountsException)
			{
				// The original exception is not kept. Callers see only the localized
				// ExportException.
				throw new ExportException(ExportLocalization.CannotPerformExport);
			}
		}

		protected string GenerateMountPointPath(string mountPointBasePath)
		{
			// The location name can be arbitrarily long, but if it's over a few chars, truncate it.
			string locationName = VirtualMachineLocation.Name;
			// For example, a 25-character location name keeps its first 20 characters, and a
			// 12-character name is kept whole.
			string locationNamePrefix = (locationName.Length <= LocationNameTruncationLength) ? locationName : locationName.Substring(0, LocationNameTruncationLength);
			// The GUID makes each mount path unique. Colons can only come from the location name
			// and are replaced because they cannot appear in a path segment: "C:\vm" becomes
			// "C-\vm".
			var uniquePath = $"{locationNamePrefix}_{Guid.NewGuid()}".Replace(':', '-');

			return Path.Combine(mountPointBasePath, uniquePath);
		}
		#region Private Methods

		private void MountVolumeImages()
		{
			_logger.Debug("Mounting volume images for export");

			ForEachSourceVolume(x => MountVolumeImage(x));
		}

		private void CreateBlockExportSelector()
		{
			_volumeBlockExportSelector = _volumeBlockExportSelectorFactory.Create(false, CancellationToken);
		}

		
		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Its Disposable implementation is empty; it does not need to be disposed")]
		private void SelectBlocksToExport()
		{
			_logger.Debug("Selecting blocks to export");

			// First, the builder and the volume block export selector must know about all the volumes and disks that have been added
			// to the exporter and were made ready during the preparation of the exporter. And they must be added in the same order...
			_logger.Debug("Adding volumes and disks to export to virtual machine builder");
			// Items are added to the builder before the selector because GetVolumeCustomMetadata
			// and GetDiskCustomMetadata read from the builder. Volumes and disks must be added in
			// the same order to both.
			ForEachSourceVolume(sv => VirtualMachineBuilder.AddVolume(sv.Metadata));
			ForEachSourceDisk(sd => VirtualMachineBuilder.AddDisk(sd.Metadata));

			_logger.Debug("Adding volumes and disks to export to the volume block export selector");
			ForEachSourceVolume(sv => _volumeBlockExportSelector.AddVolume(sv.Metadata, sv.ReadOnlyMount, GetVolumeCustomMetadata(sv.Metadata)));
			ForEachSourceDisk(sd => _volumeBlockExportSelector.AddDisk(sd.Metadata, GetDiskCustomMetadata(sd.Metadata)));

			// Now do the ordinary processing of the volume block export selector...
			_logger.Debug("Determining blocks to export for each volume and each disk");
			_volumeBlockExportSelector.ProcessDisksAndVolumes();

			// Now pass the set of blocks/sectors to export to the volume and disk respectively in the virtual machine builder
			ForEachSourceVolume(
				sourceVolume =>
					{
						IBitmap blocksToExport = _volumeBlockExportSelector.GetBlocksToExport(sourceVolume.Metadata);
						ulong totalBlocks = blocksToExport.CountSetBits();
						// For example, 1000 set bits with a 4096-byte block size are logged as
						// 4,096,000 bytes.
						_logger.Debug("Found {0} blocks to copy ({1}) for volume '{2}'", totalBlocks, ByteCount.Format(totalBlocks * blocksToExport.BlockSize), sourceVolume.Metadata.Name);
						VirtualMachineBuilder.SetVolumeBlocksToCopy(sourceVolume.Metadata, new VolumeImageMountAsVolume(sourceVolume.Metadata, sourceVolume.ReadOnlyMount), blocksToExport);
					});

			ForEachSourceDisk(
				sourceDisk =>
					{
						IBitmap sectorsToExport = _volumeBlockExportSelector.GetSectorsToExport(sourceDisk.Metadata);
						// Also passed to the builder, which decides from it whether to rebuild the
						// disk rather than patch it.
						bool shouldRecreateDisk = _volumeBlockExportSelector.ShouldRecreateDisk(sourceDisk.Metadata);
						ulong totalSectors = sectorsToExport.CountSetBits();
						// For example, 2048 set bits with 512 bytes per sector are logged as
						// 1,048,576 bytes.
						_logger.Debug("Found {0} sectors to copy ({1}) for disk '{2}'", totalSectors, ByteCount.Format(totalSectors * sourceDisk.Metadata.BytesPerSector), sourceDisk.Metadata.Name);
						VirtualMachineBuilder.SetDiskSectorsToCopy(sourceDisk.Metadata, shouldRecreateDisk, new VolumePhysicalDiskInfoAsDisk(sourceDisk.Metadata, sourceDisk.Metadata.PhysicalDiskInfo), sectorsToExport);
					});
		}


		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is intentional. An exception here should not interfere with the caller")]
		private string GetVolumeCustomMetadata(IVolumeMetadata volumeMetadata)
		{
			string customMetadata;
			try
			{
				// Matching is by reference on the metadata object. The ArgumentException is caught
				// below, so an unknown volume yields null, the same as a volume with no metadata.
				if (!this.SourceVolumes.Any(x => x.Metadata == volumeMetadata))
				{
					throw new ArgumentException(ExportLocalization.TheSpecifiedVolumeHasNotBeenAdded);
				}

				customMetadata = VirtualMachineBuilder.GetVolumeCustomMetadata(volumeMetadata);
			}
			catch (Exception ex)
			{
				// If we execute here, it means we couldn't read the custom metadata from the VM volume. 
				// This does not mean that the custom metadata is corrupt or somesuch. It simply means that either
				// 1) It does not exist (no atomicity on the export engine side)
				// 2) It exists, but an exception was thrown while reading it.

				_logger.DebugException(ex, "Error getting volume custom metadata for volume '{0}'", volumeMetadata.DisplayName);
				_logger.Debug("An exception was thrown while getting volume custom metadata for volume '{0}'; assuming no metadata available for volume", volumeMetadata.DisplayName);
				// Null tells the selector that no metadata is available for this volume.
				customMetadata = null;
			}

			return customMetadata;
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is intentional. An exception here should not interfere with the caller")]
		private string GetDiskCustomMetadata(IDiskMetadata diskMetadata)
		{
			string customMetadata;
			try
			{
				if (!this.SourceDisks.Any(x => x.Metadata == diskMetadata))
				{
					throw new ArgumentException(ExportLocalization.TheSpecifiedDiskHasNotBeenAdded);
				}

				customMetadata = VirtualMachineBuilder.GetDiskCustomMetadata(diskMetadata);
			}
			catch (Exception ex)
			{
				// If we execute here, it means we couldn't read the custom metadata from the VM disk. 
				// This does not mean that the custom metadata is corrupt or somesuch. It simply means that either
				// 1) It does not exist (no atomicity on the export engine side)
				// 2) It exists, but an exception was thrown while reading it.
				_logger.DebugException(ex, "Error getting disk custom metadata for disk '{0}'", diskMetadata.Name);
				_logger.Debug("An exception was thrown while getting disk custom metadata for disk '{0}'; assuming no metadata available for disk", diskMetadata.Name);
				// Null tells the selector that no metadata is available for this disk.
				customMetadata = null;
			}
			return customMetadata;
		}
		
		private void ClearCustomMetadata()
		{
			ClearVolumesCustomMetadata();
			ClearDisksCustomMetadata();
		}

		private void ClearVolumesCustomMetadata()
		{
			ForEachSourceVolume(sv => VirtualMachineBuilder.SetVolumeCustomMetadata(sv.Metadata, null));
		}

		private void ClearDisksCustomMetadata()
		{
			ForEachSourceDisk(sd => VirtualMachineBuilder.SetDiskCustomMetadata(sd.Metadata, null));
		}

		private void UpdateExporterTasksWithWorkerTaskResults()
		{
			ForEachSourceVolume(
				sv =>
					{
						var sourceVolumeWorkerTask = VirtualMachineBuilder.GetVolumeWorkerTask(sv.Metadata);

						// Only faulted or canceled builder tasks are copied across. A successful
						// item's task stays pending until CompleteTasks sets its result.
						if (sourceVolumeWorkerTask.IsFaultedOrCanceled())
						{
							_logger.Debug("Builder task for volume '{0}' is faulted or canceled. Applying same status to volume exporter task", sv.Metadata.DisplayName);
							sv.WorkerTaskCompletionSource.TrySetFromTask(sourceVolumeWorkerTask);
						}
					},
				true, false);

			ForEachSourceDisk(
				sd =>
					{
						var sourceDiskWorkerTask = VirtualMachineBuilder.GetDiskWorkerTask(sd.Metadata);

						if (sourceDiskWorkerTask.IsFaultedOrCanceled())
						{
							_logger.Debug("Builder task for disk '{0}' is faulted or canceled. Applying same status to disk exporter task", sd.Metadata.Name);
							sd.WorkerTaskCompletionSource.TrySetFromTask(sourceDiskWorkerTask);
						}
					},
				true);
		}

		private void CascadeFailures()
		{
			_logger.Debug("Looking for individual disk or volume failures to cascade");

			IEnumerable<IRecoveryPointDiskMetadata> failedDisks = this.SourceDisks.Where(x => (x.WorkerTaskCompletionSource.Task.IsFaulted || x.WorkerTaskCompletionSource.Task.IsCanceled)).Select(x => x.Metadata);
			IEnumerable<IRecoveryPointVolumeMetadata> failedVolumes = this.SourceVolumes.Where(x => (x.WorkerTaskCompletionSource.Task.IsFaulted || x.WorkerTaskCompletionSource.Task.IsCanceled)).Select(x => x.Metadata);

			ICollection<IRecoveryPointDiskMetadata> cascadeFailedDisks = new List<IRecoveryPointDiskMetadata>();
			ICollection<IRecoveryPointVolumeMetadata> cascadeFailedVolumes = new List<IRecoveryPointVolumeMetadata>();

			_volumeBlockExportSelector.CascadeFailures(failedDisks, failedVolumes, cascadeFailedDisks, cascadeFailedVolumes);

			foreach (IRecoveryPointDiskMetadata cascadeFailedDisk in cascadeFailedDisks)
			{
				// Single throws if the selector reports metadata that is not the same instance as
				// exactly one source disk.
				ExporterSourceDisk disk = this.SourceDisks.Single(x => x.Metadata == cascadeFailedDisk);
				// TrySetException leaves an item that already failed with its original exception.
				disk.WorkerTaskCompletionSource.TrySetException(new CascadeDiskFailureException((IDiskMetadata) cascadeFailedDisk));
			}

			foreach (IRecoveryPointVolumeMetadata cascadeFailedVolume in cascadeFailedVolumes)
			{
				ExporterSourceVolume volume = this.SourceVolumes.Single(x => x.Metadata == cascadeFailedVolume);
				volume.WorkerTaskCompletionSource.TrySetException(new CascadeVolumeFailureException((IVolumeMetadata) cascadeFailedVolume));
			}
		}

		private void UpdateCustomMetadata()
		{
			_logger.Debug("Updating custom metadata after export");
			UpdateVolumesCustomMetadata();
			UpdateDisksCustomMetadata();
		}

		private void UpdateVolumesCustomMetadata()
		{
			ForEachSourceVolume(UpdateVolumeCustomMetadata, true, false);
		}

		private void UpdateVolumeCustomMetadata(ExporterSourceVolume exporterSourceVolume)
		{
			try
			{
				// Failed or canceled items keep the null metadata set in ClearCustomMetadata, so a
				// later export does not treat their data as complete.
				if (!exporterSourceVolume.WorkerTaskCompletionSource.Task.IsFaulted && !exporterSourceVolume.WorkerTaskCompletionSource.Task.IsCanceled)
				{
					string newCustomMetadata = _volumeBlockExportSelector.GetNewVolumeCustomMetadata(exporterSourceVolume.Metadata);
					VirtualMachineBuilder.SetVolumeCustomMetadata(exporterSourceVolume.Metadata, newCustomMetadata);
				}
			}
			catch (Exception ex)
			{
				_logger.ErrorException(ex, "An error occurred while passing the export result for volume '{0}' to the volume block export selector. Treating the export as failed", exporterSourceVolume.Metadata.DisplayName);
				// Rethrown after logging so that a failed metadata update counts as a failed
				// export.
				throw;
			}
		}

		private void UpdateDisksCustomMetadata()
		{
			ForEachSourceDisk(UpdateDiskCustomMetadata, true);
		}

		private void UpdateDiskCustomMetadata(ExporterSourceDisk sourceDisk)
		{
			try
			{
				if (!sourceDisk.WorkerTaskCompletionSource.Task.IsFaulted && !sourceDisk.WorkerTaskCompletionSource.Task.IsCanceled)
				{
					string newCustomMetadata = _volumeBlockExportSelector.GetNewDiskCustomMetadata(sourceDisk.Metadata);
					VirtualMachineBuilder.SetDiskCustomMetadata(sourceDisk.Metadata, newCustomMetadata);
				}
			}
			catch (Exception ex)
			{
				_logger.ErrorException(ex, "An error occurred while passing the export result for disk '{0}' to the volume block export selector. Treating the export as failed", sourceDisk.Metadata.Name);
				// Rethrown after logging so that a failed metadata update counts as a failed
				// export.
				throw;
			}
		}
		
		[SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "VirtualBox", Justification = "That's how it's spelled.")]
		private void PostProcessExportedDisks()
		{
			using (NDC.Push("Post-processing volume(s)"))
			{
				_logger.Debug("Taking new snapshot of every exported disk");
				// The snapshot is taken before any post-processing writes to the exported disks.
				CreateVmSnapshotForPostprocessing();

				_logger.Debug("Performing P2V post-processing on exported disks");
				PerformPostprocessingDiskGeometryChanges();

				_logger.Debug("Performing P2V post-processing on exported volumes");

				// Volumes exported to a remote Linux VirtualBox host are post-processed with limited parallelism, so that
				// volumes carrying copies of the MBR cannot be processed out of order and overwrite the actual MBR.
				bool limitPostProcessingParallelism = (VirtualMachineLocation is VirtualBoxRemoteLinuxVirtualMachineLocation);

				PerformPostprocessingVolumesChanges(limitPostProcessingParallelism);
			}
		}

		private void PerformPostprocessingDiskGeometryChanges()
		{
			ForEachSourceDisk(sourceDisk =>
				{
					// MBR disks only get their geometry corrected. GPT, Apple and unknown styles
					// get a master boot record added. Any other style is left alone.
					if (sourceDisk.Metadata.PartitionStyle == PartitionStyle.Mbr)
					{
						// EC2 disks do not require geometry changes, so we save an API call by not doing it.
						if (!(VirtualMachineLocation is EC2VirtualMachineLocation))
						{
							// Skipping EC2 saves an API call, since EC2 disks need no geometry
							// change.
							VirtualMachineBuilder.CorrectDiskGeometryOnMasterBootRecord(sourceDisk.Metadata);
						}
					}
					else if (sourceDisk.Metadata.PartitionStyle == PartitionStyle.Gpt || sourceDisk.Metadata.PartitionStyle == PartitionStyle.Apple ||
						sourceDisk.Metadata.PartitionStyle == PartitionStyle.Unknown)
					{
						VirtualMachineBuilder.AddMasterBootRecord(sourceDisk.Metadata);
					}
				}, true);
		}

		private void CreateVmSnapshotForPostprocessing()
		{
			VirtualMachineBuilder.TakeSnapshot();
		}

		private void CompleteTasks()
		{
			// TrySetResult leaves faulted and canceled tasks as they are, so only items still
			// pending are marked complete here.
			ForEachSourceVolume(sv => sv.WorkerTaskCompletionSource.TrySetResult(null));
			ForEachSourceDisk(sd => sd.WorkerTaskCompletionSource.TrySetResult(null));
		}

		/// <summary>
		/// Logs information about the export results - the state of the export task for each individual volume being exported,
		/// and where appropriate, the exceptions that were thrown for certain individual volumes.
		/// </summary>
		private void OutputExportResults()
		{
			var resultsString = new StringBuilder();
			string resultsOutputFormatString = "Completed export of VM {0}\n{1}";

			resultsString.AppendLine();
			resultsString.AppendLine("  Disk export results: ");
			this.ForEachSourceDisk(
				sd =>
				{
					// Only the first flattened inner message is shown. The full exception is
					// written in the details section below.
					resultsString.AppendFormat(CultureInfo.InvariantCulture, "    {0} - {1}  Exception text: {2}", sd.Metadata.Name, sd.WorkerTaskCompletionSource.Task.Status, sd.WorkerTaskCompletionSource.Task.Exception == null ? "null" : sd.WorkerTaskCompletionSource.Task.Exception.Flatten().InnerExceptions.First().Message);
					resultsString.AppendLine();
				}, true);
			resultsString.AppendLine();

			resultsString.AppendLine("  Volume export results: ");
			this.ForEachSourceVolume(
				sv =>
				{
					// Append the task status and error, if any, for this volume.
					resultsString.AppendFormat(CultureInfo.InvariantCulture, "    {0} - {1}  Exception text: {2}", sv.Metadata.DisplayName, sv.WorkerTaskCompletionSource.Task.Status, sv.WorkerTaskCompletionSource.Task.Exception == null ? "null" : sv.WorkerTaskCompletionSource.Task.Exception.Flatten().InnerExceptions.First().Message);
					resultsString.AppendLine();
				}, true, false);
			resultsString.AppendLine();

			resultsString.AppendLine("  Disk-specific exception details: ");
			this.ForEachSourceDisk(
				sd =>
				{
					if (sd.WorkerTaskCompletionSource.Task.IsFaultedOrCanceled())
					{
						resultsString.AppendFormat(CultureInfo.InvariantCulture, "    {0} - {1}", sd.Metadata.Name, sd.WorkerTaskCompletionSource.Task.Exception);
						resultsString.AppendLine();
					}
				}, true);
			resultsString.AppendLine();

			resultsString.AppendLine("  Volume-specific exception details: ");
			this.ForEachSourceVolume(
				sv =>
				{
					if (sv.WorkerTaskCompletionSource.Task.IsFaultedOrCanceled())
					{
						resultsString.AppendFormat(CultureInfo.InvariantCulture, "    {0} - {1}", sv.Metadata.DisplayName, sv.WorkerTaskCompletionSource.Task.Exception);
						resultsString.AppendLine();
					}
				}, true, false);
			resultsString.AppendLine();

			// Finally, write the result out to the log.
			_logger.Info(resultsOutputFormatString, VirtualMachineLocation.Description, resultsString.ToString());
		}

		// Ugh, just in case Hyper-V is being a jerk
		private static void TryExtractAndThrowInnerException<T>(Exception e)
		{
			Exception inner = e;

			// Only the InnerException chain is walked, starting with e itself. If nothing on the
			// chain is a T, the method returns normally and the caller carries on.
			while (inner != null && !(inner is T))
			{
				inner = inner.InnerException;
			}

			if (inner != null)
			{
				// The matched exception is cast to ReplayException, so T must be a ReplayException
				// type; any other T that matches makes this cast throw InvalidCastException
				// instead. Setting IsImportant before rethrowing marks it for the caller, and
				// throwing the variable restarts its stack trace here.
				var replayException = (ReplayException) inner;
				replayException.IsImportant = true;
				throw replayException;
			}
		}

		#endregion
	}
}
