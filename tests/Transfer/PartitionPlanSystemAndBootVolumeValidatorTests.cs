/*
 * Builds partition plans by hand and runs PartitionPlanSystemAndBootVolumeValidator on them. A
 * plan passes when Validate returns without throwing and is rejected by a
 * PartitionPlanValidationException. Boot and system volumes are placed either on new disks or
 * among existing volumes, so the disk comparison is exercised across both lists.
 */
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Rollback;
using Replay.Core.Contracts.Rollback;
using Replay.Core.Implementation.Rollback.Partitioning.Validation;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    public class PartitionPlanSystemAndBootVolumeValidatorTests
    {
        /// <summary>
        /// Wraps the given partitions in a disk whose metadata sets only the disk number.
        /// </summary>
        private static RollbackDisk NewDisk(uint diskNumber, params RollbackPartition[] partitions)
        {
            var disk = new RollbackDisk { DiskMetadata = new Disk { DiskNumber = diskNumber } };
            disk.Partitions.AddRange(partitions);
            return disk;
        }

        [Fact]
        public void BootAndSystemVolumesOnOneDiskPass()
        {
            var plan = new PartitionPlanResult();
            plan.NewPartitions.Add(NewDisk(0, new RollbackPartition { IsBoot = true }, new RollbackPartition { IsSystem = true }));

            new PartitionPlanSystemAndBootVolumeValidator(plan).Validate();
        }

        [Fact]
        public void BootAndSystemVolumesOnDifferentDisksAreRejected()
        {
            var plan = new PartitionPlanResult();
            plan.NewPartitions.Add(NewDisk(0, new RollbackPartition { IsBoot = true }));
            // The existing volume names its disk through TargetDiskNumber, so it counts as being
            // on disk 1, against the boot volume on new disk 0.
            plan.ExistingVolumes.Add(new RollbackPartition { IsSystem = true, TargetDiskNumber = 1 });

            Assert.Throws<PartitionPlanValidationException>(() => new PartitionPlanSystemAndBootVolumeValidator(plan).Validate());
        }

        [Fact]
        public void PlanWithoutASystemVolumeIsNotCheckedHere()
        {
            var plan = new PartitionPlanResult();
            plan.NewPartitions.Add(NewDisk(0, new RollbackPartition { IsBoot = true }));
            // This plan has two boot volumes, on disks 0 and 1, and no system volume at all. The
            // test expects Validate to pass.
            plan.NewPartitions.Add(NewDisk(1, new RollbackPartition { IsBoot = true }));

            new PartitionPlanSystemAndBootVolumeValidator(plan).Validate();
        }
    }
}
