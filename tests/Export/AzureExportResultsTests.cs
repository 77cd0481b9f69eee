/*
 * Tests a real AzureExportVirtualMachineResultsHelper wired to a
 * WindowsAzureVirtualMachineFactory. That factory sits over a page blob manager fake whose
 * ListBlobs returns a fixed map and whose DeleteBlob records each blob name. The cloud service
 * returns an Azure account, and the recovery points provider returns an empty dictionary. One test
 * gives folder vm1 a disk, a settings file and a readme: an export is found, and only the disk and
 * settings are deleted. The other gives the folder only a readme: nothing is found and nothing is
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Virtualization.Azure;
using Replay.Common.Implementation.Cloud.WindowsAzure;
using Replay.Common.Implementation.Cloud.WindowsAzure.PageBlob;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Export;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.ServiceHost.Contracts.Services;
using Xunit;

namespace Replay.Core.Tests.Export
{
    /// <summary>
    /// The machine an export to Azure left in its container: found, and removed with its disks and settings.
    /// </summary>
    public class AzureExportResultsTests
    {
        [Fact]
        public void ExportedMachineIsFoundAndRemovedWithItsDisksAndSettingsOnly()
        {
            // Keys are arbitrary and values are blob names. The .vhd disk and the .xml named after
            // the folder are export files, and the readme is not.
            var blobs = new Dictionary<string, string> { { "u1", "vm1/disk0.vhd" }, { "u2", "vm1/vm1.xml" }, { "u3", "vm1/readme.txt" } };
            var deleted = new List<string>();
            var helper = Helper(blobs, deleted);
            var configuration = Configuration();

            Assert.True(helper.CheckAzureExportFilesExist(configuration));
            helper.ClearAzureExportFiles(configuration);

            // The readme must survive. The deletions must come disk first, then settings.
            Assert.Equal(new[] { "vm1/disk0.vhd", "vm1/vm1.xml" }, deleted);
        }

        [Fact]
        public void FolderWithoutExportedMachineHasNoExportFiles()
        {
            var deleted = new List<string>();
            // With only the readme in vm1, no export is detected.
            var helper = Helper(new Dictionary<string, string> { { "u3", "vm1/readme.txt" } }, deleted);

            Assert.False(helper.CheckAzureExportFilesExist(Configuration()));
            // Clearing a folder without export files must delete nothing.
            helper.ClearAzureExportFiles(Configuration());
            Assert.Empty(deleted);
        }

        private static AgentExportConfiguration Configuration()
        {
            // FolderName "vm1" matches the prefix of the blob names, so these blobs are treated as
            // inside the export folder. No exported volume names are listed.
            return new AgentExportConfiguration
            {
                AgentId = Guid.NewGuid(),
                ExportedVolumeNames = new VolumeNameCollection(),
                Location = new WindowsAzureVirtualMachineLocation { DisksLocation = new WindowsAzureDisksLocation { CloudAccountId = Guid.NewGuid(), ContainerName = "exports", FolderName = "vm1" } },
            };
        }

        private static AzureExportVirtualMachineResultsHelper Helper(IDictionary<string, string> blobs, List<string> deleted)
        {
            var blobManager = new Fake<IWindowsAzurePageBlobManager>()
                .Returns("ListBlobs", blobs)
                .On("DeleteBlob", args => { deleted.Add((string)args[1]); return null; });
            var blobManagerFactory = new Fake<IWindowsAzurePageBlobManagerFactory>().Returns("Create", blobManager.Object);
            var cloudService = new Fake<ICloudService>().Returns("GetCloudAccount", new CloudAccount { CloudType = CloudType.AzureCloud, Credentials = new WindowsAzureCredentials { AccountName = "a", AccountKey = "k" } });
            // An empty recovery points dictionary, so no recovery point is tied to the export.
            var recoveryPoints = new Fake<IRecoveryPointsProvider>().Returns("QueryRecoveryPoints", new Dictionary<string, IRecoveryPoint>().ToRecoveryPointsDictionary());
            // CancellationToken.None is never cancelled, so shutdown cannot interrupt the helper.
            var servicesContainer = new Fake<IServicesContainer>().Returns("get_ShutdownCancellationToken", CancellationToken.None);
            return new AzureExportVirtualMachineResultsHelper(new Fake<IAgentsRecoveryPointsProvider>().Object, cloudService.Object, recoveryPoints.Object,
                new WindowsAzureVirtualMachineFactory(blobManagerFactory.Object), servicesContainer.Object);
        }
    }
}
