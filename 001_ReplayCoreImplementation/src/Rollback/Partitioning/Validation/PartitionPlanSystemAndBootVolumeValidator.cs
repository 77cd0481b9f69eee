/*
 * Checks that a partition plan puts its boot and system roles on a single disk. Validate gathers
 * the distinct target disk numbers that carry a boot or system role, first from the plan's
 * existing volumes and then from its new partitions. It throws PartitionPlanValidationException
 * when this gives more than one boot disk, more than one system disk, or a boot disk that differs
 * from the system disk. When either role is absent, it returns without error.
 */
using Replay.Common.Contracts.Rollback;
using Replay.Core.Contracts.Rollback;
using Replay.Core.Contracts.Validation;
using System.Collections.Generic;
using System.Linq;

namespace Replay.Core.Implementation.Rollback.Partitioning.Validation
{
    public sealed class PartitionPlanSystemAndBootVolumeValidator : ValidatorBase
    {
        private readonly PartitionPlanResult _partitionPlan;

        public PartitionPlanSystemAndBootVolumeValidator(PartitionPlanResult partitionPlan)
        {
            _partitionPlan = partitionPlan;
        }

        public override void Validate()
        {
            var bootDiskNumbers = new List<uint>();
            var systemDiskNumbers = new List<uint>();
            foreach (var existingVolume in _partitionPlan.ExistingVolumes)
            {
                var diskNumber = existingVolume.TargetDiskNumber;
                // The lists hold distinct disk numbers, so a Count above 1 means the role spans
                // several disks, not just several volumes on one disk.
                if (existingVolume.IsBoot && !bootDiskNumbers.Contains(diskNumber))
                {
                    bootDiskNumbers.Add(existingVolume.TargetDiskNumber);
                }
                if (existingVolume.IsSystem && !systemDiskNumbers.Contains(diskNumber))
                {
                    systemDiskNumbers.Add(diskNumber);
                }
            }

            foreach (var newDisk in _partitionPlan.NewPartitions)
            {
                var diskNumber = newDisk.DiskMetadata.DiskNumber;
                foreach (var newPartition in newDisk.Partitions)
                {
                    if (newPartition.IsBoot && !bootDiskNumbers.Contains(diskNumber))
                    {
                        bootDiskNumbers.Add(diskNumber);
                    }
                    if (newPartition.IsSystem && !systemDiskNumbers.Contains(diskNumber))
                    {
                        systemDiskNumbers.Add(diskNumber);
                    }
                }
            }

            if (!bootDiskNumbers.Any() || !systemDiskNumbers.Any())
            {
                // one is missing - no need to verify, validation will not pass anyway
            }
            else if (bootDiskNumbers.Count > 1 || systemDiskNumbers.Count > 1 || bootDiskNumbers.Single() != systemDiskNumbers.Single())
            {
                // The Count checks run first, so Single() is reached only for one-element lists.
                // For example, boot on disk 0 and system on disk 1 give {0} and {1}, which throws.
                // Boot and system both on disk 0 pass.
                throw new PartitionPlanValidationException(RollbackLocalization.BootAndSystemVolumesCannotBeMappedAutomatically);
            }
        }
    }
}
