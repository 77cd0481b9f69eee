/*
 * Tests of the validator that SystemVolumeDiskLocationValidationFactory builds from a recovery
 * point's volumes and the export's selected volume names. Validate passes when the system volume
 * is on disk 0 or is not selected. It throws SystemVolumeIsLocatedOnNonFirstDiskException when a
 * selected system volume is on disk 1.
 */
using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Export.Validation.SystemVolumeDiskLocation;
using Xunit;

namespace Replay.Core.Tests.Export
{
    /// <summary>
    /// An exported machine starts only when its system volume is on its first disk (validate export settings).
    /// </summary>
    public class SystemVolumeDiskLocationValidatorTests
    {
        /// <summary>
        /// The selected-volume strings given to Selected must equal these names for a volume to
        /// count as exported.
        /// </summary>
        private const string SystemGuid = @"\\?\Volume{11111111-0000-0000-0000-000000000000}\";
        private const string DataGuid = @"\\?\Volume{22222222-0000-0000-0000-000000000000}\";

        [Fact]
        public void SystemVolumeOnTheFirstDiskPasses()
        {
            // The system volume is on disk 0 and the data volume on disk 1.
            var volumes = Volumes(systemDisk: 0, dataDisk: 1);

            new SystemVolumeDiskLocationValidationFactory().CreateSystemVolumeDiskLocationValidator(volumes, Selected(SystemGuid, DataGuid)).Validate();
        }

        [Fact]
        public void SystemVolumeOnALaterDiskIsRefused()
        {
            // The disks are swapped, which puts the system volume on disk 1.
            var volumes = Volumes(systemDisk: 1, dataDisk: 0);

            Assert.Throws<SystemVolumeIsLocatedOnNonFirstDiskException>(
                () => new SystemVolumeDiskLocationValidationFactory().CreateSystemVolumeDiskLocationValidator(volumes, Selected(SystemGuid, DataGuid)).Validate());
        }

        [Fact]
        public void SystemVolumeThatIsNotExportedIsNotChecked()
        {
            // The system volume is on disk 1 but only the data volume is selected, so no exception
            // is thrown.
            var volumes = Volumes(systemDisk: 1, dataDisk: 0);

            new SystemVolumeDiskLocationValidationFactory().CreateSystemVolumeDiskLocationValidator(volumes, Selected(DataGuid)).Validate();
        }

        /// <summary>
        /// Two volumes on one disk each: C: is marked as the system volume, and D: is left
        /// unmarked.
        /// </summary>
        private static VolumesCollection Volumes(uint systemDisk, uint dataDisk)
        {
            return new VolumesCollection
            {
                new Volume { Name = new VolumeName(SystemGuid, "C:"), IsSystem = true, DiskNumbers = new List<uint> { systemDisk } },
                new Volume { Name = new VolumeName(DataGuid, "D:"), DiskNumbers = new List<uint> { dataDisk } },
            };
        }

        /// <summary>
        /// Adds the given volume names to SelectedVolumes of a fresh export info.
        /// </summary>
        private static RecoveryPointExportInfo Selected(params string[] guidNames)
        {
            var info = new RecoveryPointExportInfo();
            info.SelectedVolumes.AddRange(guidNames);
            return info;
        }
    }
}
