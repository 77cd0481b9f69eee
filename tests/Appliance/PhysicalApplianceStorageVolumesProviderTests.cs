/*
 * Tests how the physical appliance volume provider joins three sources: RAID-controller storage
 * volume summaries, Msft disk partitions and the provisioning configuration. Storage volumes are
 * paired with disks by disk number, so disk 4, which has no storage volume, yields no appliance
 * volume. Each volume takes its mount point from its disk's access paths, and its controller and
 * enclosure names from its storage volume summary. Only the first volume matches the provisioned
 * repository entry, and only that one is expected to be valid.
 */
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.Appliance.Physical.Provisioning;
using Replay.Common.Contracts.Appliance.Physical.StorageMetadata;
using Replay.Common.Contracts.Storage;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Appliance.Physical;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public class PhysicalApplianceStorageVolumesProviderTests
    {
        [Fact]
        public void VolumesOnTheRaidControllerAreListedAndOnlyProvisionedOnesAreValid()
        {
            // The second volume has no controller name and an empty enclosure list, so it tests
            // the defaults.
            var storageVolumes = new StorageVolumeSummaryCollection
            {
                new StorageVolumeSummary { DiskSystemNumber = 1, Name = "REPO_1", DeviceId = "dev-1", ControllerId = "c0", ControllerName = "PERC", EnclosureId = "e0", EnclosuresName = new List<string> { "Backplane" } },
                new StorageVolumeSummary { DiskSystemNumber = 2, Name = "Unknown", DeviceId = "dev-2", ControllerId = "c0", EnclosureId = "e0", EnclosuresName = new List<string>() },
            };
            var disks = new MsftDiskSummaryCollection
            {
                Disk(1, @"E:\", @"\\?\Volume{1}\"),
                Disk(2, @"F:\"),
                Disk(4, @"G:\"),
            };
            var provisioning = new ProvisioningVolumesConfiguration();
            // The device id here is upper case, while the first storage volume's is "dev-1".
            provisioning.RepositoryVolumes.Add(new PhysicalApplianceProvisioningVolume { DeviceId = "DEV-1", MountPoint = @"E:\" });
            var provider = new PhysicalApplianceStorageVolumesProvider(
                new Fake<IRepositoriesProvider>().Object,
                new Fake<IPhysicalApplianceMetadataService>().Returns("GetAllStorageVolumesSummary", storageVolumes).Object,
                new Fake<IMsftStorageMetadataService>().Returns("GetMsftDisksSummary", disks).Object,
                new Fake<IPhysicalApplianceProvisioningConfigurationService>().Returns("ReadProvisioningConfiguration", provisioning).Object);

            var volumes = provider.GetApplianceVolumes();

            Assert.Equal(new[] { @"E:\", @"F:\" }, volumes.Select(v => v.MountPoints.Single()).ToArray());
            Assert.Equal(new[] { true, false }, volumes.Select(v => v.IsValid).ToArray());
            Assert.Equal("PERC", volumes[0].ControllerName);
            // The enclosure name comes from the single entry of the storage volume's
            // EnclosuresName list.
            Assert.Equal("Backplane", volumes[0].EnclosureName);
        }

        /// <summary>
        /// Builds a disk with one partition of size 100 that carries the given access paths.
        /// </summary>
        private static MsftDiskSummary Disk(uint number, params string[] accessPaths)
        {
            return new MsftDiskSummary
            {
                DiskNumber = number,
                PartitionSummaries = new List<MsftPartitionSummary>
                {
                    new MsftPartitionSummary { DiskNumber = number, Size = 100, AccessPaths = accessPaths.ToList() }
                }
            };
        }
    }
}
