/*
 * Restores one disk or volume of an ESX virtual machine from a stored volume image, leaving the
 * choice of device, changed-block query and status shape to subclasses. Rollback runs DoRollback,
 * which mounts the image read-only, calls the subclass's RestoreSnapshotWithChangedRecords, and
 * dismounts in a finally block. The subclass opens a device reader-writer and hands it to
 * RestoreSnapshotWithChangedRecordsInternal, which asks the subclass for a changed-block bitmap
 * and copies each marked block from the mount to the device. Progress lives in Status, and
 * Rollback marks it finished under RollbackStatusGateway, the lock subclasses also take when they
 * copy it out; an exception ends up in Status.FailureReason instead of propagating.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Agent.Contracts.Rollback;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.VSphere.DiskVolumes;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.VSphere.DiskVolumes;
using Replay.Logging;
using WCFClientBase;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.VSphere.Rollback
{
    /// <summary>
    ///     Executes rollback for the specified EsdVirtualMachine to a specified point in time
    /// </summary>
    public abstract class EsxBaseRollbackExecutor
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Bytes covered by one bitmap bit: a bit index times this gives a byte offset in both the
        /// image and the device. With the 4 MB buffer below, one pass copies at most 4194304 / 8192
        /// = 512 bits.
        /// </summary>
        public const ulong VmdkSectorsPerBuffer = 8192;
        private readonly object _rollbackStatusGateway = new object();
        private readonly AgentDescriptor _agentDescriptor;
        private readonly BaseRollbackSpecification _rollbackSpecification;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly IEsxVirtualMachineClient _virtualMachine;
        /// <summary>
        /// Set by MountVolumeImage from the snapshot's stored metadata and left null when the
        /// snapshot or its metadata is absent; subclasses pass it to their changed-block query.
        /// </summary>
        private string _changeId;
        /// <summary>
        /// Non-null only between MountVolumeImage and DismountVolumeImage.
        /// </summary>
        private IVolumeImageReadOnlyMount _mount;

        protected EsxBaseRollbackExecutor(
            VolumeRollbackSpecification spec, AgentDescriptor agentDescriptor, IEsxVirtualMachineClient virtualMachine,
            IRecoveryPointsProvider recoveryPointsProvider)
        {
            // A volume target keeps its name and the caller's IncludePreviousWrites choice;
            // TargetDiskName stays null.
            _rollbackSpecification = new BaseRollbackSpecification
            {
                TargetAsVolumeName = spec.VolumeName,
                ImageFile = spec.ImageFile,
                IncludePreviousWrites = spec.IncludePreviousWrites
            };
            // Status reports running from construction onward, before Rollback is ever called.
            Status = new ChildRollbackStatus {IsRunning = true};
            _agentDescriptor = agentDescriptor;
            _virtualMachine = virtualMachine;
            _recoveryPointsProvider = recoveryPointsProvider;
        }

        protected EsxBaseRollbackExecutor(
            DiskRollbackSpecification spec, AgentDescriptor agentDescriptor, IEsxVirtualMachineClient virtualMachine,
            IRecoveryPointsProvider recoveryPointsProvider)
        {
            // A disk target starts with no volume name; the disk subclass fills TargetAsVolumeName
            // from its reader-writer before changed blocks are computed. Previous writes are never
            // included for disks.
            _rollbackSpecification = new BaseRollbackSpecification
            {
                TargetDiskName = spec.DiskName,
                ImageFile = spec.ImageFile,
                IncludePreviousWrites = false
            };

            Status = new ChildRollbackStatus {IsRunning = true};
            _agentDescriptor = agentDescriptor;
            _virtualMachine = virtualMachine;
            _recoveryPointsProvider = recoveryPointsProvider;
        }

        protected BaseRollbackSpecification RollbackSpecification
        {
            get { return _rollbackSpecification; }
        }

        protected ChildRollbackStatus Status { get; set; }

        protected IVolumeImageReadOnlyMount Mount
        {
            get { return _mount; }
        }

        protected string ChangeId
        {
            get { return _changeId; }
        }

        protected IEsxVirtualMachineClient VirtualMachine
        {
            get { return _virtualMachine; }
        }

        protected object RollbackStatusGateway
        {
            get { return _rollbackStatusGateway; }
        }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate",
            Justification = "ok")]
        public abstract ChildRollbackStatus GetRollbackStatus();

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification =
                "The Core expect that exception is passed through the failure reason."
            )]
        public void Rollback()
        {
            // Exceptions from mounting, restoring or dismounting are stored in FailureReason and
            // not rethrown, so a caller looping over several executors goes on to the next one.
            try
            {
                DoRollback();
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Rollback failed.");
                Status.FailureReason = new ServerError(ex);
            }
            finally
            {
                // Both flags change together under the gateway, so a status copy taken under the
                // same lock never sees finished and running at once.
                lock (_rollbackStatusGateway)
                {
                    Status.IsFinished = true;
                    Status.IsRunning = false;
                }
            }
        }

        protected abstract void RestoreSnapshotWithChangedRecords();

        protected void RestoreSnapshotWithChangedRecordsInternal(IEsxDeviceReaderWriter readerWriter)
        {
            // Each set bit stands for one 8192-byte block, so the total is the bit count times
            // 8192.
            IBitmap bitmap = GetChangedBlocks();
            Status.TotalBytesToRestore = bitmap.CountSetBits() * VmdkSectorsPerBuffer;

            // Reads stop at the formatted capacity even when the bitmap marks blocks beyond it.
            ulong volumeSizeToRestore = _mount.VolumeImage.VolumeMetadata.FormattedCapacity;

            var buffer = new byte[4*1024*1024]; // 4Mb
            // 4194304 / 8192 = 512 bitmap bits fit in one buffer.
            ulong bufferInSectors = (ulong) buffer.LongLength/VmdkSectorsPerBuffer;

            foreach (IndexLengthPair block in bitmap.EnumerateExtents())
            {
                if (block == null)
                {
                    _logger.Error("Blocks bitmap returned a null extent, which should not happen");
                    continue;
                }

                // Splits an extent into buffer-sized chunks by advancing the extent object itself.
                // Example: Index 3, Length 700 first copies bits 3–514 (byte offset 24576, 4194304
                // bytes, device sectors 48 onward, 8192 sectors), then continues with Index 515,
                // Length 188.
                while (block.Length != 0)
                {
                    ulong index = block.Index;
                    ulong len = block.Length;
                    // Do not read more than buffer at time.
                    if (len > bufferInSectors)
                    {
                        len = bufferInSectors;
                    }
                    using (var fixedBuffer = new AdHocBuffer<byte>(buffer, 0, (uint) buffer.Length))
                    {
                        ulong offset = index*VmdkSectorsPerBuffer;
                        // Returns from the whole method, so later extents are not copied either.
                        if (offset >= volumeSizeToRestore)
                        {
                            // Restored all that we need, we shouldn't try to read more
                            return;
                        }
                        // The final chunk is clipped to capacity; with capacity 30000, bit 3 at
                        // offset 24576 reads 5424 bytes instead of 8192.
                        ulong length = Math.Min(len*VmdkSectorsPerBuffer, volumeSizeToRestore - offset);
                        // Waits for the read to finish because the same buffer is written to the
                        // device next and then reused for the following chunk.
                        _mount.StartRead(fixedBuffer, index*VmdkSectorsPerBuffer, (uint) length).Wait();

                        // The device is addressed in 512-byte sectors; byte offset 24576 becomes
                        // sector 48.
                        ulong sectorOffset = offset/512;
                        ulong sectorLen = length/512;

                        readerWriter.Write(sectorOffset, sectorLen, fixedBuffer);

                        Status.BytesRestoredSoFar += length;
                    }

                    block.Index += len;
                    block.Length -= len;
                }
            }
        }

        /// <summary>
        ///     Get the changed blocks since the last replay point
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate",
            Justification = "ok")]
        protected abstract IBitmap GetChangedBlocks();

        /// <summary>
        /// Looks the image up by its bare ID, then as "&lt;agent ID&gt;#&lt;ID&gt;", and throws
        /// ArgumentException if neither is found. Before mounting it reads the change ID from the
        /// snapshot's EsxVolumeSnapshotMetadata, stored under that type's name; an inconsistent
        /// snapshot is only logged and still mounted. The mount honours IncludePreviousWrites.
        /// </summary>
        protected void MountVolumeImage(string id)
        {
            // Search for volume without agent id
            IVolumeImage result = _recoveryPointsProvider.FindVolumeImage(id) ??
                                  _recoveryPointsProvider.FindVolumeImage(
                                      SafeFormatter.Format(VSphereLocalization.Culture, "{0}#{1}", _agentDescriptor.Id, id));

            if (result == null)
            {
                _logger.Error("The client is requesting to mount volume image with ID '{0}', but such an image could not be found", id);
                throw new ArgumentException(ReplayEngine.ReplayEngineLocalization.SpecifiedVolumeImageWas);
            }

            IImplementationDependentVolumeSnapshot snapshot = ((IVolumeImageInternal) result).VolumeSnapshot;

            if (snapshot != null)
            {
                EsxVolumeSnapshotMetadata metadata = ((ICustomMetadataReader) snapshot).ReadCustomMetadata<EsxVolumeSnapshotMetadata>(
                    typeof (EsxVolumeSnapshotMetadata).Name);

                if (metadata != null)
                {
                    _changeId = metadata.ChangeId;
                    if (!metadata.IsSnapshotConsistent)
                    {
                        _logger.Error("Be careful! The volume image with ID '{0}' is not consistent, machine can be not bootable!", id);
                    }
                }
            }
            _mount = result.MountReadOnly(
                _rollbackSpecification.IncludePreviousWrites,
                null
                );
        }

        /// <summary>
        /// Calling it again after a dismount does nothing, since the field is nulled.
        /// </summary>
        protected void DismountVolumeImage()
        {
            if (_mount != null)
            {
                _mount.Dispose();
                _mount = null;
            }
        }

        /// <summary>
        /// The finally dismounts even when mounting or restoring throws; the exception then reaches
        /// Rollback's catch.
        /// </summary>
        private void DoRollback()
        {
            try
            {
                MountVolumeImage(_rollbackSpecification.ImageFile);
                RestoreSnapshotWithChangedRecords();
            }
            finally
            {
                DismountVolumeImage();
            }
        }

        /// <summary>
        /// Common shape for volume and disk specifications; the constructors fill only the target
        /// name that matches their kind.
        /// </summary>
        protected class BaseRollbackSpecification
        {
            public string ImageFile { get; set; }
            public VolumeName TargetAsVolumeName { get; set; }
            public DiskName TargetDiskName { get; set; }
            public bool IncludePreviousWrites { get; set; }
        }
    }
}
