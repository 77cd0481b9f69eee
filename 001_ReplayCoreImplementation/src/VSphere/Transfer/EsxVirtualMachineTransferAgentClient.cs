/*
 * Serves as the transfer agent for an ESX virtual machine, which has no agent driver: volume data,
 * snapshots and change tracking all come from the virtual machine client. Recovery points supply
 * the state carried between transfers. DeleteChangeLogsAndMarkClean stores the current disk change
 * id as custom metadata on the latest volume snapshot. GetVolumeChangedBlocks and IsClean read
 * that metadata back on the next transfer. Epoch numbers come from existing volume images, or from
 * the epoch stored on the machine when there are none. When no usable change id exists,
 * changed-block requests fall back to the full allocated-block map, giving a base image.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Exceptions;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Virtualization;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Contracts.VSphere.DiskVolumes;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.VSphere.Transfer
{
   public class EsxVirtualMachineTransferAgentClient : ITransferAgentClient
   {
      private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

      private readonly IEsxVirtualMachineClient _virtualMachine;
      private readonly IRecoveryPointsProvider _recoveryPointsProvider;
      private readonly AgentDescriptor _agentDescriptor;
      /// <summary>
      /// When true, volumes whose used-capacity data is invalid are still transferred with a
      /// warning; when false, TakeSnapshot fails for them.
      /// </summary>
      private readonly bool _allowInvalidUsedCapacityTransfer;
      private readonly CancellationToken _shutdownCancellationToken;
      private readonly SingletonTask<TakeSnapshotResponse> _takeSnapshotTask = new SingletonTask<TakeSnapshotResponse>();
      private readonly SingletonTask _deleteSnapshotTask = new SingletonTask();

      public EsxVirtualMachineTransferAgentClient(AgentDescriptor agentDescriptor, IEsxVirtualMachineClient virtualMachine,
                                                  IRecoveryPointsProvider recoveryPointsProvider, bool allowInvalidUsedCapacityTransfer,
                                                  CancellationToken shutdownCancellationToken)
      {
         _virtualMachine = virtualMachine;
         _agentDescriptor = agentDescriptor;
         _recoveryPointsProvider = recoveryPointsProvider;
         _allowInvalidUsedCapacityTransfer = allowInvalidUsedCapacityTransfer;
         _shutdownCancellationToken = shutdownCancellationToken;
      }

      public TakeSnapshotResponse TakeSnapshot(TimeSpan snapshotTimeout, TakeSnapshotRequest request, CancellationToken cancellationToken)
      {
         // The linked token is cancelled when either the service shutdown token or the caller's
         // token is cancelled.
         using (var linkedCanellationSource = CancellationTokenSource.CreateLinkedTokenSource(_shutdownCancellationToken, cancellationToken))
         {
            return _takeSnapshotTask.Execute(() =>
            {
               // The snapshot info is read before validation, but it is returned only if
               // ValidateUsedCapacityForSnapshot does not throw.
               VolumeSnapshotInfoDictionary volumeSnapshotInfoDictionary = _virtualMachine.GetVolumeSnapshotInfo(cancellationToken);

               ValidateUsedCapacityForSnapshot(request, cancellationToken);

               // Each call returns a freshly generated snapshot set id; no other method here reads
               // the id.
               TakeSnapshotResponse response = new TakeSnapshotResponse
               {
                  SnapshotSetId = Guid.NewGuid(),
                  VolumeSnapshots = volumeSnapshotInfoDictionary
               };
               return response;
            }, linkedCanellationSource.Token);
         }
      }

      public void DeleteSnapshot(Guid snapshotSetId, TimeSpan deleteSnapshotTimeout, DeleteSnapshotRequest request,
                                 CancellationToken cancellationToken)
      {
         using (var linkedCanellationSource = CancellationTokenSource.CreateLinkedTokenSource(_shutdownCancellationToken,
                                                                                              cancellationToken))
         {
            _deleteSnapshotTask.Execute(() =>
            {
               // Deleting the snapshot only ends the machine's backup session through the client;
               // the passed snapshot set id and request are not used.
               _virtualMachine.EndBackupOrRestore(cancellationToken, deleteSnapshotTimeout, false);
            }, linkedCanellationSource.Token);
         }
      }

      public void KeepSessionAlive()
      {
         
      }

      public Stream StreamVolumePhysicalDisks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
      {
         throw new NotImplementedException();
      }

      [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It's Ok")]
      public VolumePhysicalDisksCollection GetVolumePhysicalDisks(Guid snapshotSetId,
                                                                  VolumeName volumeName,
                                                                  CancellationToken cancellationToken)
      {
         try
         {
            _logger.Debug("Gathering information about physical disks for volume '{0}'", volumeName);

            var volumeMetadata = _virtualMachine.ReadVolumeMetadata(volumeName, cancellationToken);

            var volumePhysicalDisksCollection = new VolumePhysicalDisksCollection();

            // Rounds the byte capacity up to whole allocation units, e.g. 10000 bytes with
            // 4096-byte units gives (10000 + 4095) / 4096 = 3 clusters.
            var capacityInClusters = (volumeMetadata.CapacityInBytes + (ulong)volumeMetadata.AllocationUnitSize - 1UL) / (ulong)volumeMetadata.AllocationUnitSize;
            var logicalClusterExtent = new Common.Contracts.Storage.LogicalToPhysicalMapping()
            {
               DiskNumber = volumeMetadata.DiskNumber,
               LogicalClusterOffset = 0,
               LogicalClusterLength = capacityInClusters,
               PhysicalSectorOffset = volumeMetadata.EsxVolumeExtents.Min(x => x.StartSectorOffset),
            };

            _logger.Debug("Gathering metadata for physical disk '{0}'", volumeMetadata.DiskNumber);

            var volumePhysicalDisk = new VolumePhysicalDisk
            {
               DiskNumber = volumeMetadata.DiskNumber,
            };

            ulong totalLength = logicalClusterExtent.LogicalClusterLength;
            // Marks every cluster of the volume as allocated, so the whole volume is described as
            // one extent.
            var logicalAllocatedBytes = new Common.Containers.Implementation.Collections.SparseBitmap(totalLength);
            logicalAllocatedBytes.SetRange(0, totalLength, true);

            // Converts the map to 8192-byte blocks and back to allocation units; the extent length
            // used below comes from this round trip, not directly from capacityInClusters.
            var logicalAllocatedBytes2 = logicalAllocatedBytes.TranslateUnits((ulong)volumeMetadata.AllocationUnitSize, 8192);

            var logicalBlockExtents = logicalAllocatedBytes2.TranslateUnits(8192, (ulong)volumeMetadata.AllocationUnitSize);

            // Single requires the converted map to contain exactly one extent and throws if it
            // holds none or several.
            var indexLen = logicalBlockExtents.EnumerateExtents().Single().Length;

            volumePhysicalDisk.Extents.Add(new VolumePhysicalDiskExtent
               {
                  LogicalClusterOffset = logicalClusterExtent.LogicalClusterOffset,
                  LogicalClusterLength = indexLen,
                  PhysicalSectorOffset = logicalClusterExtent.PhysicalSectorOffset,
               }
            );

            cancellationToken.ThrowIfCancellationRequested();
            // A failure while filling metadata sectors is only logged, including a cancellation
            // raised inside the call, and the disk is still returned without those sectors.
            try
            {
               _virtualMachine.FillDiskMetadataSectors(volumeMetadata, volumePhysicalDisk, cancellationToken);
            }
            catch (Exception e)
            {
               _logger.ErrorException(e, "Failed to read some of disk '{0}' metadata sectors. This can result in problems with VM export later.", volumeMetadata.Name);
            }

            volumePhysicalDisksCollection.Add(volumePhysicalDisk);

            return volumePhysicalDisksCollection;
         }
         catch (Exception e)
         {
            _logger.ErrorException(e, "Failed to get volume physical disks for volume '{0}'", volumeName.DisplayName);
            
            // A bare throw rethrows the logged exception with its original stack trace.
            throw;
         }
      }

      public ShadowCopyFilesCollection GetShadowCopyFile(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
      {
         throw new NotSupportedException(VSphereLocalization.ErrorOperationNotSupported);
      }

      public DriverMetadata GetDriverMetadata(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
      {
         var driverMetadata = new DriverMetadata
            {
               Id = volumeName.GuidName.ToGuid(true),
               IsClean = IsClean(volumeName, cancellationToken),
               IsEnabled = true,
               EpochNumber = GetEpochNumberForNextImage(volumeName),
               PreviousEpochNumber = FindPreviousEpochNumber(volumeName),
               RestoredEpochNumber = null,
            };

         return driverMetadata;
      }

      public void SetDriverMetadata(Guid snapshotSetId, VolumeName volumeName, DriverMetadata driverMetadata, CancellationToken cancellationToken)
      {
         // Only the previous epoch number is stored on the machine; GetEpochNumberForNextImage
         // reads it back whenever the volume has no images.
         _virtualMachine.SetEpoch(driverMetadata.PreviousEpochNumber);
      }

      public void DeleteChangeLogsAndMarkClean(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
      {
         _logger.Debug("Saving ESX volume custom metadata for the volume {0} into the last snapshot", volumeName.DisplayName);
         var volumeSnapshot = FindLastVolumeSnapshot(volumeName);

         if (volumeSnapshot == null)
         {
            // With no snapshot to hold a change id, GetVolumeChangedBlocks later finds no metadata
            // and returns all allocated blocks.
            _logger.Error("Unable to find last snapshot for the volume {0}. The next base image will be forced", volumeName.DisplayName);
            return;
         }

         var volume = _virtualMachine.ReadVolumeMetadata(volumeName, cancellationToken);
         // Picks the virtual disk backing this volume by device id; Single throws if no disk or
         // more than one disk matches.
         var virtDisk = _virtualMachine.GetVirtualDisks(true).Single(d => d.GetId() == volume.DeviceId);
         var changeId = virtDisk.GetChangeId();
         var esxSnapshotMetadata = new EsxVolumeSnapshotMetadata
            {
               ChangeId = changeId,
               IsSnapshotConsistent = volume.SnapshotMetadata.IsSnapshotConsistent,
            };

         if (esxSnapshotMetadata.IsSnapshotConsistent)
         {
            _logger.Debug("The snapshot for volume '{0}' is consistent", volumeName.DisplayName);
         }
         else
         {
            _logger.Warn("The snapshot for volume '{0}' is not consistent", volumeName.DisplayName);
         }
         
         // The key must match the one read in GetEsxSnapshotMetadataFromLastVolumeImage, or the
         // next transfer will not find the change id.
         volumeSnapshot.WriteCustomMetadata("EsxVolumeSnapshotMetadata", esxSnapshotMetadata);
      }

      [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Disposing is caller responsibility")]
      public Stream GetVolumeChangedBlocks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
      {
         var lastEsxSnapshotMetadata = GetEsxSnapshotMetadataFromLastVolumeImage(volumeName);

         // With no stored metadata or a blank change id there is no baseline to compare against,
         // so the full allocated-block map is sent.
         if ((lastEsxSnapshotMetadata == null) || string.IsNullOrWhiteSpace(lastEsxSnapshotMetadata.ChangeId))
         {
            return GetVolumeAllocatedBlocks(snapshotSetId, volumeName, cancellationToken);
         }
      
         var volumeMetadata = _virtualMachine.ReadVolumeMetadata(volumeName, cancellationToken);

         var changedBlocks = _virtualMachine.GetVolumeChangedBlocks(volumeMetadata, lastEsxSnapshotMetadata.ChangeId);
         // The bitmap is serialized into memory and rewound so the caller reads it from the start;
         // the caller owns and disposes the stream.
         var stream = new MemoryStream();
         changedBlocks.Save(stream);
         stream.Seek(0, SeekOrigin.Begin);

         return stream;
      }

      [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Disposing is caller responsibility")]
      public Stream GetVolumeAllocatedBlocks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
      {
         // Metadata is read outside the try, so a SOAP failure here propagates instead of falling
         // back.
         var volumeMetadata = _virtualMachine.ReadVolumeMetadata(volumeName, cancellationToken);

         try
         {
            var stream = new MemoryStream();
            var allocatedBlocks = _virtualMachine.GetVolumeAllocatedBlocks(volumeMetadata);
            allocatedBlocks.Save(stream);
            stream.Seek(0, SeekOrigin.Begin);

            return stream;
         }
         catch (System.Web.Services.Protocols.SoapException ex)
         {
             // If the machine cannot report allocation, every 8192-byte block is treated as
             // allocated; the integer division means 20000 bytes gives 2 blocks.
             _logger.WarnException(ex, "Can't define allocated blocks.");
             var stream = new MemoryStream();
             var allocatedBlocks = new Common.Containers.Implementation.Collections.Bitmap(volumeMetadata.CapacityInBytes/8192);
             allocatedBlocks.SetRange(0, volumeMetadata.CapacityInBytes/8192, true);
             allocatedBlocks.Save(stream);
             stream.Seek(0, SeekOrigin.Begin);

             return stream;
         }
      }

      public Microsoft.Http.HttpResponseMessage GetRecordsHash(Guid snapshotSetId, VolumeName volumeName, Stream recordsOffsets)
      {
         throw new NotImplementedException();
      }

      public void SetVolumeEnablement(Guid snapshotSetId, VolumeName volumeName, VolumeEnablement enablement, CancellationToken cancellationToken)
      {
         //Doing nothing as no Driver needed for ESX transferring
      }

      public IncompatibleProductCollection FindIncompatibleProducts(IncompatibleProductCollection knownIncompatibleProducts, CancellationToken cancellationToken)
      {
         return new IncompatibleProductCollection();
      }

      private void ValidateUsedCapacityForSnapshot(TakeSnapshotRequest request, CancellationToken cancellationToken)
      {
         var volumeMetadataCollection = _virtualMachine.ReadVolumesMetadata(cancellationToken);
         foreach (var volumeMetadata in volumeMetadataCollection)
         {
            // Only volumes named in the request are checked, by matching the request's GuidName
            // against the metadata Name.
            if (request.Volumes.Any(v => v.GuidName == volumeMetadata.Name) && !volumeMetadata.UsedCapacity.IsUsedCapacityValid)
            {
               if (!_allowInvalidUsedCapacityTransfer)
               {
                  string errorMessage = SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.InvalidUsedCapacityTransferNotAllowed, _agentDescriptor.DisplayName);
                  throw new InvalidOperationException(errorMessage);
               }

               _logger.Warn("The snapshot '{0}' has invalid used capacity data. This will couse excessive total work of transfer", volumeMetadata.DisplayName);
            }
         }
      }

      private bool IsClean(VolumeName volumeName, CancellationToken cancellationToken)
      {
         var lastEsxSnapshotMetadata = GetEsxSnapshotMetadataFromLastVolumeImage(volumeName);
         if (lastEsxSnapshotMetadata == null)
         {
            return false;
         }

         var volumeMetadata = _virtualMachine.ReadVolumeMetadata(volumeName, cancellationToken);
         // The volume counts as clean only when the change UUID stored with the last image matches
         // the current one, ignoring case; no stored metadata means not clean.
         return string.Equals(lastEsxSnapshotMetadata.ChangeUuid, volumeMetadata.SnapshotMetadata.ChangeUuid, StringComparison.OrdinalIgnoreCase);
      }

      private uint GetEpochNumberForNextImage(VolumeName volumeName)
      {
         // Without images the next epoch is the machine's stored epoch plus one, e.g. 4 gives 5;
         // with images of epochs 2 and 7 the result is 8.
         var nextEpochNumber = _virtualMachine.GetEpoch() + 1;

         var volumeImages = _recoveryPointsProvider.FindVolumeImages(x => x.AgentId == _agentDescriptor.Id && x.VolumeName == volumeName).ToArray();
         if (volumeImages.Any())
         {
            nextEpochNumber = volumeImages.Select(x => x.EpochNumber).Max() + 1;
         }

         return nextEpochNumber;
      }

      private uint FindPreviousEpochNumber(VolumeName volumeName)
      {
         var volumeImage = FindLastVolumeImage(volumeName);
         if (volumeImage == null)
         {
            // Zero is the previous epoch when the volume has no image yet.
            return 0;
         }
               
         return volumeImage.EpochNumber;
      }

      private EsxVolumeSnapshotMetadata GetEsxSnapshotMetadataFromLastVolumeImage(VolumeName volumeName)
      {
         var volumeSnapshot = FindLastVolumeSnapshot(volumeName);

         return volumeSnapshot == null ? null : volumeSnapshot.ReadCustomMetadata<EsxVolumeSnapshotMetadata>("EsxVolumeSnapshotMetadata");
      }

      private Contracts.RecoveryPoints.ImplementationDependent.IImplementationDependentVolumeSnapshot FindLastVolumeSnapshot(VolumeName volumeName)
      {
         // An image that does not implement IVolumeImageInternal is treated the same as no image.
         var lastImage =  FindLastVolumeImage(volumeName) as IVolumeImageInternal;

         return lastImage == null ? null : lastImage.VolumeSnapshot;
      }

      private IVolumeImage FindLastVolumeImage(VolumeName volumeName)
      {
         return _recoveryPointsProvider.GetLatestVolumeImageForAgent(_agentDescriptor.Id, volumeName);
      }
   }
}
