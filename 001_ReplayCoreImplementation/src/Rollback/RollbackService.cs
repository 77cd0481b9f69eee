/*
 * Serves restores through injected providers and keeps no state of its own between calls.
 * StartRollback checks the request, the recovery point and that no restore runs for the same
 * target, then queues the job. GetAgentClient turns a target into a client: a recovery console by
 * its address and fixed port, or a known protected agent. GeneratePartitionPlan reads the target's
 * live disks through GetAgentClient and packs the chosen volumes first-fit, shrinking when needed,
 * then validates the plan. ShrinkVolumeForRollback works out the reduction from the image's
 * metadata sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Win32Api.NativeTypes;
using Replay.Common.Contracts.Metadata.Storage.Quota;
using Replay.Common.Contracts.Rollback;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollback;
using Replay.Core.Implementation.Agents;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.ServiceHost.Implementation.Services;

using Replay.Core.Implementation.Rollback.Partitioning.Validation;

namespace Replay.Core.Implementation.Rollback
{
    /// <summary>
    /// Starts restores of recovery points to machines and serves the restore jobs: it gives them
    /// the client of the machine they write to and plans the partitions that automatic
    /// partitioning creates on a bare machine booted from a recovery console.
    /// </summary>
    public class RollbackService : BaseService, IRollbackService
    {
        /// <summary>
        /// The port on which a recovery console listens.
        /// </summary>
        public const uint RecoveryConsolePort = 8006;

        /// <summary>
        /// Space left free at the end of every target disk for the partition tables.
        /// </summary>
        private const ulong DiskReservedBytes = 2UL * 1024 * 1024;

        /// <summary>
        /// Partitions start and end on this boundary.
        /// </summary>
        private const ulong PartitionAlignment = 1024UL * 1024;

        /// <summary>
        /// An MBR disk holds at most four primary partitions.
        /// </summary>
        private const int MaxMbrPartitions = 4;

        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IBackgroundJobService _backgroundJobService;
        private readonly IBackgroundJobsProvider _backgroundJobsProvider;
        private readonly IAgentsProvider _agentsProvider;
        private readonly IAgentClientFactory _agentClientFactory;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;

        public RollbackService(IBackgroundJobService backgroundJobService, IBackgroundJobsProvider backgroundJobsProvider, IAgentsProvider agentsProvider, IAgentClientFactory agentClientFactory, IRecoveryPointsProvider recoveryPointsProvider)
        {
            _backgroundJobService = backgroundJobService;
            _backgroundJobsProvider = backgroundJobsProvider;
            _agentsProvider = agentsProvider;
            _agentClientFactory = agentClientFactory;
            _recoveryPointsProvider = recoveryPointsProvider;
        }

        public Guid StartRollback(RollbackJobRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (request.Target == null)
            {
                throw new ArgumentException(RollbackLocalization.NoSuitableTargetFound);
            }

            // Only machine targets are checked against the known agents here; other target types
            // go on unchecked.
            if (request.Target.Type == RollbackTargetType.Machine && !_agentsProvider.AllKnownAgents.ContainsKey(request.Target.AgentId))
            {
                throw new InvalidOperationException(RollbackLocalization.ProtectedAgentCannotBeFound);
            }

            var recoveryPoint = _recoveryPointsProvider.GetRecoveryPoint(request.RecoveryPointId, false);
            if (recoveryPoint == null)
            {
                throw new InvalidOperationException(RollbackLocalization.RecoveryPointCouldNotBeFound);
            }

            // The restore job and its helper read the machine whose recovery point is restored from the job's agents.
            request.AgentIds = new AgentIdsCollection { recoveryPoint.AgentId };

            // Runs after every other check, just before queueing, so a rejected request never
            // reaches the queue.
            VerifyNoRollbackRunningFor(request.Target);

            // The returned id is the queued job's; the restore itself runs as a background job.
            var job = _backgroundJobService.PushJobToStart(request);
            Logger.Info("Restore job '{0}' of recovery point '{1}' is queued", job.Id, request.RecoveryPointId);
            return job.Id;
        }

        public IAgentClient GetAgentClient(RollbackTarget target)
        {
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            if (target.Type == RollbackTargetType.ReplayRecoveryConsole)
            {
                IPAddress address;
                // A null, empty or unparsable address is rejected before any client is made.
                if (string.IsNullOrEmpty(target.RrcIpAddress) || !IPAddress.TryParse(target.RrcIpAddress, out address))
                {
                    throw new ArgumentException(RollbackLocalization.InvalidIpAddress);
                }

                // The address string is passed twice and the port is always RecoveryConsolePort.
                var descriptor = AgentDescriptor.GetEmptyDescriptor(null, null, target.RrcIpAddress, target.RrcIpAddress, RecoveryConsolePort);
                return _agentClientFactory.Create(descriptor);
            }

            IAgent agent;
            // An unknown id and a known agent that is not protected fail the same way.
            if (!_agentsProvider.AllKnownAgents.TryGetValue(target.AgentId, out agent) || !(agent is IProtectedAgent))
            {
                throw new InvalidOperationException(RollbackLocalization.ProtectedAgentCannotBeFound);
            }

            return ((IProtectedAgent)agent).GetAgentClient();
        }

        /// <summary>
        /// Lays the chosen source volumes onto the chosen target disks in their order: each volume
        /// goes onto the first disk it fits on, keeping its own partition style. A volume that
        /// fits nowhere at its size is shrunk to what it uses, when its file system allows it.
        /// </summary>
        public PartitionPlanResult GeneratePartitionPlan(AutoPartitionRequest request, Guid jobId)
        {
            // A null request and a request without inputs both throw ArgumentNullException naming
            // request.
            if (request == null || request.AutoPartitionInputs == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            var recoveryPoint = _recoveryPointsProvider.GetRecoveryPoint(request.RecoveryPointId, false);
            if (recoveryPoint == null)
            {
                throw new InvalidOperationException(RollbackLocalization.RecoveryPointCouldNotBeFound);
            }

            // Keeps the order of the chosen ids, which is the order volumes are placed in; an id
            // with no image becomes null.
            var sourceVolumes = request.AutoPartitionInputs.SourceVolumeIds
                .Select(id => recoveryPoint.VolumeImages.FirstOrDefault(image => image.Id == id))
                .ToList();
            if (sourceVolumes.Any(image => image == null))
            {
                throw new InvalidOperationException(RollbackLocalization.SourceVolumeCouldNotBeFound);
            }

            // Reads the target's current metadata live from its agent, with no cancellation; a bad
            // target throws from GetAgentClient first.
            var targetMetadata = GetAgentClient(request.Target).GetCurrentMetadata(null, CancellationToken.None);
            if (targetMetadata == null || targetMetadata.Disks == null)
            {
                throw new InvalidOperationException(RollbackLocalization.AgentMetadataIsNull);
            }

            // Disks also keep the chosen order, which is the order the first-fit search tries them
            // in.
            var targetDisks = request.AutoPartitionInputs.TargetDiskNumbers
                .Select(number => targetMetadata.Disks.FirstOrDefault(disk => disk.DiskNumber == number))
                .ToList();
            if (targetDisks.Any(disk => disk == null))
            {
                throw new InvalidOperationException(RollbackLocalization.TargetDiskHasNotBeenFound);
            }

            Logger.Info("Job '{0}': planning {1} volume(s) onto {2} disk(s)", jobId, sourceVolumes.Count, targetDisks.Count);

            var plan = new PartitionPlanResult();
            // Usable space per disk is capacity less 2 MiB, floored at 0; a 100 MiB disk offers 98
            // MiB. A disk number listed twice makes ToDictionary throw.
            var freeSpace = targetDisks.ToDictionary(disk => disk.DiskNumber, disk => disk.Capacity > DiskReservedBytes ? disk.Capacity - DiskReservedBytes : 0UL);
            var planned = targetDisks.ToDictionary(disk => disk.DiskNumber, disk => new RollbackDisk { DiskMetadata = disk });

            // Counts across all disks, so the first volume placed gets 0 and the next 1, whatever
            // disk each lands on.
            uint sequence = 0;
            foreach (var volume in sourceVolumes)
            {
                var metadata = volume.VolumeMetadata;
                // Without metadata both sizes are the image size, so the second, shrinking pass
                // can never succeed where the first failed.
                ulong size = Align(metadata == null ? volume.Size : metadata.RawCapacity);
                ulong used = Align(metadata == null ? volume.Size : metadata.UsedCapacity);

                // First pass: the first disk with room for the full size and, on MBR, fewer than
                // four partitions planned.
                var disk = targetDisks.FirstOrDefault(d => freeSpace[d.DiskNumber] >= size && CanAddPartition(planned[d.DiskNumber], d));
                bool shrink = false;
                if (disk == null)
                {
                    // Second pass only when the first found nothing: room for the used size is
                    // enough, and the volume is then marked for shrinking.
                    disk = targetDisks.FirstOrDefault(d => freeSpace[d.DiskNumber] >= used && CanAddPartition(planned[d.DiskNumber], d));
                    shrink = disk != null;
                }

                if (disk == null)
                {
                    throw new InvalidOperationException(SafeFormatter.Format(RollbackLocalization.Culture, RollbackLocalization.NoDisksAvailableForVolume, volume.DisplayName));
                }

                // The file system is checked only after a disk is chosen; a volume without
                // metadata passes.
                if (shrink && metadata != null && metadata.FileSystem != FileSystemType.Ntfs)
                {
                    throw new InvalidOperationException(RollbackLocalization.OnlyNtfsVolumesCanBeShrunken);
                }

                // A shrunk volume takes the whole rest of the disk, but never less than it uses.
                var partitionSize = shrink ? Math.Max(used, freeSpace[disk.DiskNumber] / PartitionAlignment * PartitionAlignment) : size;
                // Example: 10.5 MiB free and 4 MiB used give a 10 MiB partition, leaving 0.5 MiB.
                // Free space never goes negative, since the partition is at most the free space:
                // both the floored value and used fit in it.
                freeSpace[disk.DiskNumber] -= partitionSize;

                // In the shrink case the chosen disk had less room than the full size, so Size is
                // below OriginalSize and both shrink flags are set; IsActive follows IsSystem, and
                // the style comes from the target disk.
                planned[disk.DiskNumber].Partitions.Add(new RollbackPartition
                {
                    SourceVolumeId = volume.Id,
                    OriginalSize = size,
                    Size = partitionSize,
                    RequiresShrinking = partitionSize < size,
                    RequiresShrinkAbilityCheck = partitionSize < size,
                    Sequence = sequence++,
                    IsActive = metadata != null && metadata.IsSystem,
                    IsSystem = metadata != null && metadata.IsSystem,
                    IsBoot = metadata != null && metadata.IsBoot,
                    TargetDiskNumber = disk.DiskNumber,
                    PartitionStyle = disk.PartitionStyle,
                    PartitionType = PartitionType.UnknownPartition
                });
            }

            // Only disks that received a partition go into the plan.
            plan.NewPartitions.AddRange(planned.Values.Where(d => d.Partitions.Count > 0));

            // Boot and system volumes must land on one disk, or the restored machine cannot start.
            new PartitionPlanSystemAndBootVolumeValidator(plan).Validate();
            return plan;
        }

        /// <summary>
        /// Shrinks the writable part of a volume image by up to allowedSpaceReduction bytes.
        /// Reports how much it reclaimed and the new writable capacity.
        /// </summary>
        public void ShrinkVolumeForRollback(IVolumeImage volumeImage, ulong allowedSpaceReduction, string baseMountPointPath, out ulong actualReclaimedSpace, out ulong newWritableCapacity, C5.KeyValuePair<bool, QuotaState> quotaState, bool requiresShrinkAbilityCheck, Action<ulong> progressCallback)
        {
            if (volumeImage == null)
            {
                throw new ArgumentNullException(nameof(volumeImage));
            }

            var metadata = volumeImage.VolumeMetadata;
            // Without metadata the NTFS check is skipped and both sizes fall back to the image
            // size, which leaves nothing to reclaim.
            if (metadata != null && metadata.FileSystem != FileSystemType.Ntfs)
            {
                throw new InvalidOperationException(RollbackLocalization.OnlyNtfsVolumesCanBeShrunken);
            }

            ulong capacity = metadata == null ? volumeImage.Size : metadata.RawCapacity;
            ulong used = metadata == null ? volumeImage.Size : metadata.UsedCapacity;
            // Clamped at 0 when used exceeds capacity.
            ulong reclaimable = capacity > used ? capacity - used : 0UL;

            // Fails only when the check is asked for, nothing can be reclaimed and a reduction is
            // allowed; otherwise a zero result is reported.
            if (requiresShrinkAbilityCheck && reclaimable == 0 && allowedSpaceReduction > 0)
            {
                throw new InvalidOperationException(SafeFormatter.Format(RollbackLocalization.Culture, RollbackLocalization.UnableToShrinkTheVolume, volumeImage.DisplayName));
            }

            // Example: 100 GiB capacity, 30 GiB used: allowing 50 GiB reclaims 50 and leaves 50;
            // allowing 90 reclaims 70 and leaves 30.
            actualReclaimedSpace = Math.Min(allowedSpaceReduction, reclaimable);
            newWritableCapacity = capacity - actualReclaimedSpace;
            // The callback, if given, runs once with the reclaimed amount.
            progressCallback?.Invoke(actualReclaimedSpace);

            Logger.Info("Volume image '{0}' is shrunk by {1} bytes to {2} bytes", volumeImage.Id, actualReclaimedSpace, newWritableCapacity);
        }

        private static bool CanAddPartition(RollbackDisk disk, Disk metadata)
        {
            // Only MBR disks are capped; any other style takes any number of partitions.
            return metadata.PartitionStyle != PartitionStyle.Mbr || disk.Partitions.Count < MaxMbrPartitions;
        }

        private static ulong Align(ulong bytes)
        {
            // Rounds up to the next MiB: 1 byte gives 1 MiB, exactly 1 MiB stays 1 MiB, 1 MiB plus
            // 1 byte gives 2 MiB.
            return (bytes + PartitionAlignment - 1) / PartitionAlignment * PartitionAlignment;
        }

        private void VerifyNoRollbackRunningFor(RollbackTarget target)
        {
            // Only active restore jobs with a RollbackJobRequest and a target are compared:
            // recovery consoles by address ignoring case, anything else by agent id alone.
            var running = _backgroundJobsProvider.ActiveJobs
                .Where(job => job is IRollbackJob)
                .Select(job => job.Request as RollbackJobRequest)
                .Where(other => other != null && other.Target != null)
                .Any(other => target.Type == RollbackTargetType.ReplayRecoveryConsole
                    ? string.Equals(other.Target.RrcIpAddress, target.RrcIpAddress, StringComparison.OrdinalIgnoreCase)
                    : other.Target.AgentId == target.AgentId);

            if (running)
            {
                // The message and the value in it follow the target type: the console address or
                // the agent id.
                throw new InvalidOperationException(SafeFormatter.Format(RollbackLocalization.Culture,
                    target.Type == RollbackTargetType.ReplayRecoveryConsole ? RollbackLocalization.RollbackJobAlreadyRunningForThisRrc : RollbackLocalization.RollbackJobAlreadyRunningForTarget,
                    target.Type == RollbackTargetType.ReplayRecoveryConsole ? target.RrcIpAddress : target.AgentId.ToString()));
            }
        }
    }
}
