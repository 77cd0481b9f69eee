/*
 * Exports backed-up volume images into a virtual machine at a chosen location, as a cancelable
 * parent background job with one child job per volume. ExportTask runs a PowerShell pre-export
 * script and resolves and locks the requested images. It rejects locked encryption keys and
 * derives VM hardware settings from the first image's metadata, then drives an exporter through
 * Prepare and Start. While the exporter's worker task runs, per-volume status is polled into the
 * child jobs, and each child gets a closing status at the end. Images, locks and repository
 * subscriptions stay in fields until Dispose, and an unmounted repository cancels the job.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Export;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.NetworkAccess;
using Replay.Common.Contracts.PowerShellExecution;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.Azure;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Implementation.NetworkAccess;
using Replay.Common.Implementation.Virtualization;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Events.EventDefinitions.Export;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.Reporting.Contracts;
using WCFClientBase;
using IVMProxyProcessDescriptor = Replay.Common.Contracts.Export.IVMProxyProcessDescriptor;

// ReSharper disable once CheckNamespace
namespace Replay.Core.Implementation.Export
{
	/// <summary>
	/// Parent job for one export request; the volume work is reported through child
	/// IVolumeExportJob instances created after the exporter is prepared.
	/// </summary>
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "This is a price to pay for the variety of exports")]
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Appeared after migration to latest CA")]
	[SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "This does implement disposable correctly.")]

	[BackgroundJobStaticInfo(BackgroundJobType.ExportImage, IsCancelable = true, JobProgressUnitName = "bytes")]
	public sealed class ExportJob : ParentBackgroundJob, IExportJob, IVolumeImagesUser
	{
		private const int ProgressUpdateIntervalSeconds = 1;

		/// <summary>
		/// Images that passed validation in FindValidVolumeImages, in request order; each also has
		/// a RepositoryStatusChanged subscription that Dispose removes.
		/// </summary>
		private List<IVolumeImage> _volumeImages;
		/// <summary>
		/// Chain locks taken with the Export purpose, one per entry in _volumeImages; Dispose
		/// disposes them.
		/// </summary>
		private List<IVolumeImageLock> _volumeImageLocks;


		public ExportJob(ExportJobRequest request)
			: base(request)
		{
			_volumeImageLocks = new List<IVolumeImageLock>();
			_volumeImages = new List<IVolumeImage>();
		}

		/// <summary>
		/// Typed view of the base request; the cast holds because the constructor only accepts an
		/// ExportJobRequest.
		/// </summary>
		public new ExportJobRequest Request
		{
			get
			{
				return (ExportJobRequest)base.Request;
			}
		}

		public IEnumerable<string> UsedVolumeImagesIds
		{
			// Returns every requested id, including ids that later fail validation.
			get
			{ return Request.VolumeImageIds; }
		}

		/// <summary>
		/// Gets or sets the virtual machine exporter factory.
		/// </summary>
		/// <value>The virtual machine exporter factory.</value>
		[ExternalDependency]
		public IVirtualMachineExporterFactory VirtualMachineExporterFactory
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the service which provides access to recovery points resources.
		/// </summary>
		/// <value>The service which provides access to recovery points resources.</value>
		[ExternalDependency]
		public IRecoveryPointsProvider RecoveryPointsProvider
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the network share mapper.
		/// </summary>
		/// <value>The network share mapper.</value>
		[ExternalDependency]
		public INetworkShareMapper NetworkShareMapper
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the encryption key service.
		/// </summary>
		/// <value>The encryption key service.</value>
		[ExternalDependency]
		public IEncryptionKeyService EncryptionKeyService
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the repositories provider.
		/// </summary>
		/// <value>The repositories provider.</value>
		[ExternalDependency]
		public IRepositoriesProvider RepositoriesProvider
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the BackgroundJobInstanceBuilder used to create background jobs from the request
		/// </summary>
		/// <value>The Background job instance builder</value>
		[ExternalDependency]
		public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder
		{
			get;
			set;
		}


		protected override Action JobActionInternal
		{
			get
			{
				// Supplies ExportTask as the job's action.
				return ExportTask;
			}
		}

		/// <summary>
		/// Authenticates to the network location of a VMware Workstation or VirtualBox export destination
		/// with the credentials provided for that location.
		/// </summary>
		/// <param name="networkShareMapper">The network share mapper.</param>
		/// <param name="location">The target machine location.</param>
		public static void AuthenticateToVmWareWorkstationOrVirtualBoxNetworkLocation(INetworkShareMapper networkShareMapper, VirtualMachineLocation location)
		{
			// Only VMware Workstation and remote VirtualBox locations yield details; any other
			// location type returns null and needs no authentication here.
			NetworkLocationDetails details = GetNetworkLocationDetails(location);
			if (details == null)
			{
				return;
			}

			// Local paths need no credentials, so only network paths are authenticated.
			if (!networkShareMapper.IsNetworkPath(details.Path))
			{
				return;
			}

			try
			{
				// A MultipleConnectionsException from this call is caught and ignored, so the
				// export continues; any other failure becomes an ArgumentException whose
				// Data["TargetError"] carries the underlying message.
				networkShareMapper.AuthenticateNetworkPath(details.Path, details.UserName, details.Password);
			}
			catch (MultipleConnectionsException)
			{
			}
			catch (Exception e)
			{
				var ex = new ArgumentException(SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.ErrorConnectingToNetworkLocation, details.Path));
				ex.Data["TargetError"] = ExportLocalization.CouldNotAuthenticateToNetworkLocation + e.Message;

				throw ex;
			}
		}

		protected override void InitializeJobInternal()
		{
			// Resolves the requested ids only to build the summary text; ids that cannot be found
			// are dropped. Validation and locking happen later in FindValidVolumeImages.
			var volumeImagesToExport = Request.IsTriggeredFromCloud ?
				Request.VolumeImageIds
				.Select(x => RecoveryPointsProvider.FindCloudVolumeImage(x))
				.Cast<IVolumeImage>()
				.Where(x => x != null)
				.ToList()
				: Request.VolumeImageIds
				.Select(x => RecoveryPointsProvider.FindVolumeImage(x))
				.Where(x => x != null)
				.ToList();

			var agentName = String.Empty;
			var volumeDescription = String.Empty;

			// With no resolvable image, the agent name and volume list stay empty strings in the
			// summary.
			if (volumeImagesToExport.Count > 0)
			{
				var image = volumeImagesToExport[0];
				agentName = image.AgentAssociation.AgentDisplayName;
				// Volume display names are joined with commas, for example "C:,D:".
				volumeDescription = string.Join(",", volumeImagesToExport.Select(x => x.VolumeDisplayName));
			}

			Summary = String.Format(ExportLocalization.Culture,
					Request.IsTriggeredFromCloud ? ExportLocalization.CloudExportOfVolumesToVM : ExportLocalization.ExportOfVolumesToVM,
					volumeDescription, Request.Location.Description, agentName, Request.Location.DisplayExportTypeName);
		}

		protected override void Dispose(bool disposing)
		{
			// Unsubscribes before releasing locks, so an unmount event arriving during disposal no
			// longer reaches this job; both lists are nulled so a second Dispose skips them.
			if (_volumeImages != null)
			{
				foreach (var volumeImage in _volumeImages)
				{
					RepositoriesProvider.AllRepositories[volumeImage.RepositoryId].RepositoryStatusChanged -= RepositoryStatusChanged;
				}

				_volumeImages.Clear();
				_volumeImages = null;
			}

			if (_volumeImageLocks != null)
			{
				foreach (IVolumeImageLock imageLock in _volumeImageLocks)
				{
					imageLock.Dispose();
				}
				_volumeImageLocks.Clear();
				_volumeImageLocks = null;
			}

			base.Dispose(disposing);
		}

		private void ExecutePowerShellPostscript()
		{
			PowerShellExecutionService.RunPowerShellScriptFromFile(
				ScriptName.PostExport,
				new Dictionary<string, object> { { "ExportJobRequest", Request } },
				CancellationToken);
		}

		private void ExecutePowerShellPrescript()
		{
			PowerShellExecutionService.RunPowerShellScriptFromFile(
				ScriptName.PreExport,
				new Dictionary<string, object> { { "ExportJobRequest", Request } },
				CancellationToken);
		}

		private void FindValidVolumeImages()
		{
			var failedVolumes = new Dictionary<string, string>();

			// Duplicate ids are removed first, so an image is locked and subscribed only once.
			foreach (string volumeId in Request.VolumeImageIds.Distinct())
			{
				IVolumeImage volumeImage = !Request.IsTriggeredFromCloud ? RecoveryPointsProvider.FindVolumeImage(volumeId) : RecoveryPointsProvider.FindCloudVolumeImage(volumeId);
				if (volumeImage == null)
				{
					Logger.Error("Unable to locate volume image '{0}'.  This image will not be included in the export", volumeId);
					failedVolumes.Add(volumeId, "Cannot find in repository");
					continue;
				}

				//Cannot export multi-volume or Raid 0 volume (which is linux md) on this time
				var agentMetadata = volumeImage.Metadata;
				// Non-simple volumes are rejected unless the agent is Linux, whose multi-device
				// volumes are let through.
				if (!volumeImage.VolumeMetadata.IsSimple && !(agentMetadata is AgentMetadataLinux))
				{
					Logger.Error("Volume image {0} ({1}) is not a simple volume, which is not a supported operation for export", volumeImage.DisplayName, volumeImage.Id);
					failedVolumes.Add(volumeImage.DisplayName, "Is not a simple volume");
					continue;
				}

				// The subscription and lock are added only for accepted images, keeping
				// _volumeImages and _volumeImageLocks aligned with the event handlers to remove.
				RepositoriesProvider.AllRepositories[volumeImage.RepositoryId].RepositoryStatusChanged += RepositoryStatusChanged;
				_volumeImages.Add(volumeImage);
				_volumeImageLocks.Add(volumeImage.LockChain(VolumeImageLockPurposeFlags.Export));
			}

			// Partial failure only logs a warning and the export continues with the valid images;
			// an error is thrown only when no image is valid, with any per-volume reasons
			// appended.
			if (failedVolumes.Any() || !_volumeImages.Any())
			{
				string errorDescription = string.Empty;
				if (failedVolumes.Any())
				{
					// One localized line per failed volume, joined with newlines; Aggregate is
					// safe here because failedVolumes is non-empty in this branch.
					errorDescription = failedVolumes.Select(x => SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.VolumesCannotBeIncludedIntoExport, x.Key, x.Value)).Aggregate((y, z) => y + Environment.NewLine + z);
					Logger.Warn("Some volumes could not be included in this export: " + errorDescription);
				}

				if (!_volumeImages.Any())
				{
					throw new ArgumentException(ExportLocalization.NoneOfTheVolumeImageIdsCouldBeResolvedToValidVolumeImages + errorDescription);
				}
			}
		}

		[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Appeared after migration to latest CA")]
		private void ExportTask()
		{
			Logger.Info("Starting export '{0}'", Id);

			// The pre-export script runs before any image is resolved or locked, with the request
			// passed as the ExportJobRequest parameter.
			ExecutePowerShellPrescript();

			FindValidVolumeImages();

			CheckLockedEncryptionKeysForVolumeImages();

			// Hardware settings come from the first valid image's header only; the other images
			// are assumed to share its agent.
			AgentMetadata metadata = _volumeImages.First().ReadHeader().Metadata;

			VirtualMachineParameters vmParameters = CreateVirtualMachineParameters(metadata);

			// A missing VM name is filled in on the request itself: the ESX inventory name for
			// ESX-sourced metadata, otherwise the agent's host name.
			if (String.IsNullOrEmpty(Request.Location.Name))
			{
				var esxMetadata = metadata as AgentMetadataEsxVirtualMachine;
				Request.Location.Name = esxMetadata != null ? esxMetadata.InventoryName : metadata.HostName;
			}
			VirtualMachineLocation virtualMachineLocation = Request.Location;

			AuthenticateToVmWareWorkstationOrVirtualBoxNetworkLocation(NetworkShareMapper, Request.Location);

			using (NDC.Push("Export"))
			using (NDC.Push("Volume Images", "('{0}')", string.Join("','", _volumeImages.Select(x => x.DisplayName).ToArray())))
			using (NDC.Push("VM Location", virtualMachineLocation.Description))
			{
				// Locations that host a proxy process are tagged with this job's id and the Export
				// type.
				var descriptor = virtualMachineLocation as IVMProxyProcessDescriptor;
				if (descriptor != null)
				{
					descriptor.ProxyProcessDescription = new VMProxyProcessDescription(Id, ProcessJobType.Export);
				}
				

				// Request.AgentIds must hold at most one id, since SingleOrDefault throws on more;
				// none passes null.
				using (var exporter = VirtualMachineExporterFactory.Create(_volumeImages, virtualMachineLocation, vmParameters, Request.AgentIds.SingleOrDefault(), CancellationToken))
				{
					try
					{
						Phase = ExportLocalization.PreparingExport;
						exporter.Prepare();
						// Child jobs are created only after Prepare succeeds, so a Prepare failure
						// leaves no children for FinishVolumeExportJobs to close.
						CreateVolumeExportJobs();

						Phase = ExportLocalization.ExportingImage;
						exporter.Start();

						// Refreshes child progress about every three seconds; Wait returns true
						// once the worker task ends, throws OperationCanceledException when the
						// token is cancelled, and throws AggregateException if the task faulted.
						do
						{
							UpdateVolumeExportJobsInfo(exporter.VolumesStatus);
						} while (!exporter.WorkerTask.Wait(3000, CancellationToken));

						// Faults collected by the exporter outside the worker task are surfaced
						// here as one ExportException.
						if (exporter.IsFaulted)
						{
							throw new ExportException(ExportLocalization.OneOrMoreDependentExportTasksHasFailed, exporter.GetFaultExceptions());
						}

						// Totals are set only on success; during the run progress is reported
						// through the child jobs.
						Progress = exporter.TotalBytesProcessed;
						TotalWork = exporter.TotalBytesToProcess;

						Phase = ExportLocalization.PostProcessing;
						ExecutePowerShellPostscript();
					}
					catch (AggregateException aggregateException)
					{
						// Exporter clean-up runs when cancellation appears anywhere in the
						// flattened aggregate, before the exception is unwrapped.
						if (aggregateException.Flatten().InnerExceptions.Any(e => e is OperationCanceledException))
						{
							CleanUp(exporter);
						}

						// Rethrows the first OperationCanceledException, then ReplayException,
						// found along the InnerException chain; otherwise the aggregate is wrapped
						// in an ExportException.
						TryExtractAndThrowInnerException<OperationCanceledException>(aggregateException);
						TryExtractAndThrowInnerException<ReplayException>(aggregateException);

						throw new ExportException(ExportLocalization.CannotExecuteAnExportTask, aggregateException);
					}
					catch (OperationCanceledException)
					{
						CleanUp(exporter);
						throw;
					}
					catch (VcenterNotEnoughSpaceException)
					{
						// Partial output is removed only for ad-hoc exports; other exports keep it
						// when vCenter runs out of space.
						if (Request.IsAdHocExport)
						{
							CleanUp(exporter);
						}

						throw;
					}
					catch (VhdException vdE)
					{
						// May replace the error with a network-share-unavailable ExportException
						// for remote VirtualBox targets; otherwise the original exception is
						// rethrown.
						CheckIfNetworkPathAvailable(virtualMachineLocation, vdE);
						throw;
					}
					catch (ReplayException)
					{
						throw;
					}
					catch (Exception e)
					{
						CheckIfNetworkPathAvailable(virtualMachineLocation, e);

						// A ReplayException or HyperVException nested in e is rethrown instead of
						// the wrapper; anything else becomes an ExportException carrying e.
						TryExtractAndThrowInnerException<ReplayException>(e);
						TryExtractAndThrowInnerException<HyperVException>(e);

						throw new ExportException(ExportLocalization.CannotExecuteAnExportTask, e);
					}
					finally
					{
						exporter.GetFaultExceptions();

						// Runs on success and on every failure path, so each child job that was
						// created receives a final status.
						FinishVolumeExportJobs(exporter);
					}
				}
			}
		}

		private void CancelDependedDeployJob()
		{
			// Finds a waiting or scheduled Deploy job blocked on this export; only the first match
			// is cancelled.
			var dependentJob = BackgroundJobsOrganizer.ActiveJobs
							.Where(x => x.Status == JobStatus.Waiting || x.Status == JobStatus.Scheduled)
							.FirstOrDefault(x => x.BlockerJobId == Id && x.JobType == BackgroundJobType.Deploy);
			if (dependentJob != null)
			{
				dependentJob.Cancel();
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Don't need to rethrow exception we caught on export cancelling")]
		private void CleanUp(IVirtualMachineExporter exporter)
		{
			try
			{
				Logger.Debug("Cleaning up export task on cancelling...");
				// Exceptions from clean-up are not rethrown, so the original cancellation or
				// failure still propagates; they are reported as an ExportCancellingFailedEvent
				// instead.
				exporter.CleanUp();
			}
			catch (Exception e)
			{
				// The event carries the first agent id, or null when there is none.
				EventGenerator.GenerateEvent(new ExportCancellingFailedEvent(new ExportEventErrorDetailsInfo(e.Message, null, Request.Location.Description, Request.AgentIds.FirstOrDefault(), Id, Request.Location.Name))); 
			}
		}

		private void CheckLockedEncryptionKeysForVolumeImages()
		{
			// Images without an encryption key are skipped; one locked key among the rest stops
			// the whole export.
			IEnumerable<string> volumeImagesKeys = _volumeImages.Where(x => x.EncryptionKeyId != null).Select(x => x.EncryptionKeyId);
			if (volumeImagesKeys.Any(keyId => EncryptionKeyService.GetKeyInfo(keyId).IsLocked))
			{
				throw new ExportException(ExportLocalization.EncryptionKeyIsNotUnlocked);
			}
		}

		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "The method is straightforward.")]
		private VirtualMachineParameters CreateVirtualMachineParameters(AgentMetadata metadata)
		{
			// Boot bus type is chosen in three steps: the disk holding a volume flagged IsBoot,
			// then the disk holding the system volume, then the first disk; it stays Unknown if
			// there are no disks.
			StorageBusType bootBusType = StorageBusType.Unknown;
			//set bus type for virtual machine
			//1. choose volume with IsBoot flag
			//2. if we didn't find bus type - check little strange case when system volume isn't boot or all volumes aren't boot(for some reason).
			//3. take the first disk. 
			Volume bootVolume = metadata.Volumes.FirstOrDefault(v => v.IsBoot);
			if (bootVolume != null)
			{
				Disk bootDisk = metadata.Disks.FirstOrDefault(d => d.VolumeNames.Contains(bootVolume.Name));
				if (bootDisk != null)
				{
					bootBusType = bootDisk.BusType;
				}
			}

			Volume systemVolume = metadata.Volumes.FirstOrDefault(v => v.IsSystem);

			if (bootBusType == StorageBusType.Unknown && systemVolume != null)
			{
				Disk bootDisk = metadata.Disks.FirstOrDefault(d => d.VolumeNames.Contains(systemVolume.Name));
				if (bootDisk != null)
				{
					bootBusType = bootDisk.BusType;
				}
			}

			if (bootBusType == StorageBusType.Unknown)
			{
				Disk firstDisk = metadata.Disks.FirstOrDefault();

				if (firstDisk != null)
				{
					bootBusType = firstDisk.BusType;
				}
			}

			// Virtual networks are passed on only for Hyper-V destinations; other targets get
			// null.
			VirtualNetworksCollection virtualNetworks = null;
			var hyperVLocation = Request.Location as HyperVVirtualMachineLocation;
			if (hyperVLocation != null)
			{
				virtualNetworks = hyperVLocation.ExtendedParameters.VirtualNetworks;
			}

			//find ram in a megabytes
			VirtualMachineParameters vmParameters = new VirtualMachineParameters
			{
				RamMegabytes = Request.RamInMegabytes,
				CoresPerProcessor = Request.CoresPerCpu,
				ProcessorCount = (ushort)Request.CpuCount,
				OperatingSystemArchitecture = metadata.OSArchitecture,
				OperatingSystemFamily = metadata.OSVersion,
				SystemBiosType = metadata.BiosType,
				BusType = bootBusType,
				VirtualNetworks = virtualNetworks,
				DisksToStorageControllerMapping = GetDisksToStorageControllerMapping(metadata.Disks),
				ExtendedHypervisorNeeded = metadata.HyperVInstalled,
				OSVersion = Request.OSVersion,
			};
			var vmwareEsxLocation = Request.Location as VmwareEsxVirtualMachineLocation;
			if (vmwareEsxLocation != null)
			{
				vmParameters.SecureBootEnabled = vmwareEsxLocation.SecureBoot;
			}

			
			if (metadata.NetworkAdapters != null)
			{
				// Counts physical adapters first; for example 2 physical out of 3 gives 2, while 0
				// physical out of 3 falls back to all 3.
				ushort eth = (ushort)metadata.NetworkAdapters.Count(nic => nic.IsPhysical);
				vmParameters.EthernetAdapterCount = eth > 0 ? eth : (ushort)metadata.NetworkAdapters.Count;
			}

			if (vmParameters.RamMegabytes == 0)
			{
				// PhysicalMemory is in bytes; 8589934592 / 1048576 gives 8192 MB.
				vmParameters.RamMegabytes = (ulong)(metadata.PhysicalMemory / (1024 * 1024));
			}

			// Defaults apply only when both counts are zero: 2 processors with 4 cores on the
			// first give 2 × 4, and no processor entries give 1 × 1.
			if (vmParameters.ProcessorCount == 0 && vmParameters.CoresPerProcessor == 0)
			{
				vmParameters.ProcessorCount = (ushort)(metadata.Processors.Any() ? metadata.Processors.Count : 1);
				vmParameters.CoresPerProcessor = (ushort)(!metadata.Processors.Any() ? 1 : metadata.Processors.First().NumberOfCores);
			}

			// A 32-bit UEFI Hyper-V VM exported to ESX or VMware Workstation is declared X64.
			if (metadata is AgentMetadataHyperVVirtualMachine
				&& metadata.OSArchitecture == ProcessorArchitecture.X86
				&& vmParameters.SystemBiosType == BiosType.Uefi
				&& (Request.Location is IVmwareEsxVirtualMachineLocation || Request.Location is IVmwareWorkstationVirtualMachineLocation))
			{
				vmParameters.OperatingSystemArchitecture = ProcessorArchitecture.X64;
			}

			return vmParameters;
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "we don't ever want to fail here")]
		private void RepositoryStatusChanged(object sender, RepositoryStatusChangedEventArgs e)
		{
			// Only a change to Unmounted stops the export; every other status change is ignored.
			if (e.NewStatus != RepositoryStatus.Unmounted)
			{
				return;
			}

			Logger.Info("Cancelling export {0} due to repository {1} ({2}) being unmounted", Id, e.RepositoryName, e.RepositoryId);

			try
			{
				// Exceptions are caught and dropped because this runs as an event handler raised
				// by the repository.
				Cancel();
			}
			catch (Exception)
			{
			}

			try
			{
				// After cancelling, waits on the job's task through WaitMinuteForCompletion, also
				// dropping any exception.
				Task.WaitMinuteForCompletion();
			}
			catch (Exception)
			{
			}
			
		}

		private static void TryExtractAndThrowInnerException<T>(Exception e)
		{
			// Walks e and its InnerException chain and throws the first exception of type T, e
			// itself included; for an AggregateException, InnerException is only its first inner
			// exception. Returns normally if nothing matches.
			Exception inner = e;
			while (inner != null && !(inner is T))
			{
				inner = inner.InnerException;
			}

			if (inner != null)
			{
				throw inner;
			}
		}

		private void CheckIfNetworkPathAvailable(IVirtualMachineLocation location, Exception exception)
		{
			// Only remote VirtualBox targets are checked; for them a missing share directory
			// replaces the original error with a network-share-unavailable ExportException.
			var virtualBoxLocation = location as VirtualBoxRemoteWindowsVirtualMachineLocation;

			if (virtualBoxLocation != null)
			{
				var directoryInfo = new DirectoryInfo(virtualBoxLocation.Path);

				if (!directoryInfo.Exists)
				{
					Logger.ErrorException(exception, SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.NetworkShareIsUnavailable));
					throw new ExportException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.NetworkShareIsUnavailable), exception);
				}
			}
		}

		private static IDictionary<StorageBusType, IList<uint>> GetDisksToStorageControllerMapping(IEnumerable<Disk> disks)
		{
			// Groups disk numbers by bus type without duplicates, in first-seen order: SCSI 0,
			// SCSI 1, IDE 2, SCSI 1 gives {SCSI: [0, 1], IDE: [2]}.
			var diskStorageController = new Dictionary<StorageBusType, IList<uint>>();
			foreach (var disk in disks)
			{
				if (!diskStorageController.ContainsKey(disk.BusType))
				{
					diskStorageController.Add(disk.BusType, new List<uint>());
				}

				if (!diskStorageController[disk.BusType].Contains(disk.DiskNumber))
				{
					diskStorageController[disk.BusType].Add(disk.DiskNumber);
				}
			}

			return diskStorageController;
		}

		private void CreateVolumeExportJobs()
		{
			// One child job per valid image, identified by VolumeName and sharing this job's
			// cancellation token so cancelling the parent reaches the children.
			foreach (IVolumeImage volumeImage in _volumeImages)
			{
				var volumeExportJobRequest = new VolumeExportJobRequest
				{
					ParentBackgroundJob = this,
					VolumeName = volumeImage.VolumeName,
					CancellationToken = CancellationToken
				};

				IVolumeExportJob volumeExportJob = (IVolumeExportJob)BackgroundJobInstanceBuilder.CreateJob(volumeExportJobRequest);

				AddChildJob(volumeExportJob);
			}
		}

		private void UpdateVolumeExportJobsInfo(IDictionary<VolumeName, VolumeExportStatus> volumesStatus)
		{
			foreach (IVolumeExportJob volumeExportJob in ChildJobs.OfType<IVolumeExportJob>())
			{
				VolumeExportStatus volumeStatus;
				// Volumes missing from the exporter's status map are left unchanged in this pass.
				if (volumesStatus.TryGetValue(volumeExportJob.VolumeName, out volumeStatus))
				{
					// Scales reported bytes to 95% while exporting and 99% in other phases, so a
					// child never shows complete before FinishVolumeExportJobs; 1000 bytes
					// exporting shows as 950.
					double progressCoefficientForPhase = (volumeStatus.ExportPhase == ExportPhase.Exporting) ?
						0.95 : 0.99;

					double jobProgress = volumeStatus.BytesProcessed * progressCoefficientForPhase;
					JobStatus jobStatus;

					// Any progress moves a child to Started if it has not started yet, then
					// Running on later polls; no progress keeps it Scheduled.
					if (
						(!volumeExportJob.HasStarted)
						&& (jobProgress > 0)
						)
					{
						jobStatus = JobStatus.Started;
					}
					else if (jobProgress > 0)
					{
						jobStatus = JobStatus.Running;
					}
					else
					{
						jobStatus = JobStatus.Scheduled;
					}

					string phase;
					if (volumeStatus.ExportPhase == ExportPhase.Postprocessing)
					{
						phase = ExportLocalization.PostProcessing;
					}
					else
					{
						phase = jobProgress > 0 ? ExportLocalization.ExportingImage : string.Empty;
					}

					var backgroundJobInfo = new BackgroundJobInfo
					{
						TotalWork = volumeStatus.BytesToProcess,
						Progress = (ulong)jobProgress,
						Status = jobStatus,
						Phase = phase
					};

					volumeExportJob.UpdateJobInfo(backgroundJobInfo);

					// Any single volume in post-processing also sets the parent's phase to
					// PostProcessing.
					if (volumeStatus.ExportPhase == ExportPhase.Postprocessing)
					{
						Phase = ExportLocalization.PostProcessing;
					}
				}
			}
		}

		private void FinishVolumeExportJobs(IVirtualMachineExporter exporter)
		{
			// Once an Azure export has failed or was cancelled, clean up and cancel the dependent deploy job
			bool isBlockDependentJobsFirstTime = true;

			foreach (var volumeStatus in exporter.VolumesStatus)
			{
				IVolumeExportJob volumeExportJob =
					ChildJobs.OfType<IVolumeExportJob>()
					.FirstOrDefault(x => x.VolumeName == volumeStatus.Key);

				if (volumeExportJob != null)
				{
					JobStatus jobStatus;
					// A failure reason counts as Failure only for a child that has started;
					// otherwise cancellation, or a byte count short of the total, gives Cancelled,
					// and anything else Success.
					if ((volumeStatus.Value.FailureReason != null) && volumeExportJob.HasStarted)
					{
						jobStatus = JobStatus.Failure;
					}
					else if ((CancellationToken.IsCancellationRequested) || (volumeStatus.Value.BytesToProcess != volumeStatus.Value.BytesProcessed))
					{
						jobStatus = JobStatus.Cancelled;
					}
					else
					{
						jobStatus = JobStatus.Success;
					}

					// For Azure destinations, the first failed or cancelled volume removes the
					// exported output and cancels the Deploy job waiting on this export.
					if (isBlockDependentJobsFirstTime && (Request.Location is WindowsAzureVirtualMachineLocation))
					{
						if ((jobStatus == JobStatus.Cancelled) || (jobStatus == JobStatus.Failure))
						{
							CleanUp(exporter);
							CancelDependedDeployJob();
							isBlockDependentJobsFirstTime = false;
						}
					}

					// Progress is set to the full byte total whatever the status, replacing the
					// scaled values from UpdateVolumeExportJobsInfo.
					var backgroundJobInfo = new BackgroundJobInfo
					{
						FailureReason = (volumeStatus.Value.FailureReason != null) ?
							new ServerError(volumeStatus.Value.FailureReason) :
							null,
						TotalWork = volumeStatus.Value.BytesToProcess,
						Progress = volumeStatus.Value.BytesToProcess,
						Status = jobStatus
					};

					volumeExportJob.UpdateJobInfo(backgroundJobInfo);
				}
			}
		}

		private static NetworkLocationDetails GetNetworkLocationDetails(VirtualMachineLocation location)
		{
			// Workstation targets authenticate against FullTargetPath with the location's own
			// credentials; remote VirtualBox targets use the share path and share credentials.
			var wsMachineLocation = location as VmwareWorkstationVirtualMachineLocation;
			if (wsMachineLocation != null)
			{
				return new NetworkLocationDetails
				{
					Password = wsMachineLocation.Password,
					Path = wsMachineLocation.FullTargetPath,
					UserName = wsMachineLocation.UserName
				};
			}

			var vbMachineLocation = location as VirtualBoxRemoteWindowsVirtualMachineLocation;
			if (vbMachineLocation != null)
			{
				return new NetworkLocationDetails
				{
					Password = vbMachineLocation.SharePassword,
					Path = vbMachineLocation.Path,
					UserName = vbMachineLocation.ShareUserName
				};
			}

			return null;
		}

		/// <summary>
		/// Path and credentials taken from a location, used only by
		/// AuthenticateToVmWareWorkstationOrVirtualBoxNetworkLocation.
		/// </summary>
		private sealed class NetworkLocationDetails
		{
			public string UserName { get; set; }
			public string Password { get; set; }
			public string Path { get; set; }
		}
	}
}
