/*
 * Builds export validators from their factories, using fakes and real helpers, and runs Validate,
 * where passing means no exception. The VirtualBox path test puts another machine's standby
 * configuration into a real AgentsStorage and uses a real WhiteLabelingService over a
 * configuration service in a fresh temporary folder. The free-space test writes a real file to a
 * temporary folder, and the can-start test serves recovery points by id. The Image helper creates
 * a fake volume image whose chain holds only itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Utilities.IOWrappers;
using Replay.Common.WhiteLabeling;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Export.Validation;
using Replay.Core.Implementation.Export.Validation.CanStartExport;
using Replay.Core.Implementation.Export.Validation.VirtualBox;
using Replay.Core.Implementation.Export.Validation.VirtualStandbyLocation;
using Replay.Core.Implementation.Utilities.Storage;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Export
{
    /// <summary>
    /// Validating export targets and settings: VirtualBox folders and machines, the free space of a Windows folder,
    /// and whether an export of recovery points can start.
    /// </summary>
    public class ExportTargetChecksTests
    {
        [Fact]
        public void VirtualBoxFolderIsRefusedWhenAnotherMachinesStandbyWritesThere()
        {
            // This other protected machine has a standby export configured to D:\VMs under the
            // name web, the location the validator must keep other exports away from.
            var other = new Fake<IProtectedAgent>()
                .Returns("get_Id", Guid.NewGuid())
                .Returns("get_DisplayName", "sql01")
                .Returns("get_AgentType", AgentType.Windows);
            var exportConfigurator = new Fake<IConfigurator<AgentExportConfiguration>>()
                .Returns("Get", new AgentExportConfiguration { Location = new VirtualBoxVirtualMachineLocation { Path = @"D:\VMs", Name = "web" } });
            other.Returns("get_Configuration", new Fake<IAgentConfigurationController>().Returns("get_OfExport", exportConfigurator.Object).Object);
            var storage = new AgentsStorage();
            storage.Add(other.Object);
            // A fresh temporary folder per run gives the white-labeling service its own
            // configuration store.
            var whiteLabeling = new WhiteLabelingService(new ConfigurationService(Path.Combine(Path.GetTempPath(), "p8-vbox-" + Guid.NewGuid().ToString("N"))));
            var factory = new VirtualBoxValidationFactory(new VirtualStandbyValidationHelperFactory(storage, whiteLabeling), null);

            // Same folder but a different name, app, so the path is accepted.
            factory.CreateVirtualMachinePathValidator(new VirtualBoxVirtualMachineLocation { Path = @"D:\VMs", Name = "app" }, Guid.NewGuid()).Validate();
            // Same folder and same name as the other machine's standby, so the path is refused.
            Assert.Throws<ExportException>(() => factory.CreateVirtualMachinePathValidator(new VirtualBoxVirtualMachineLocation { Path = @"D:\VMs", Name = "web" }, Guid.NewGuid()).Validate());
            // A share path is refused for VirtualBox even with an unused name.
            Assert.Throws<ExportException>(() => factory.CreateVirtualMachinePathValidator(new VirtualBoxVirtualMachineLocation { Path = @"\\nas\vms", Name = "app" }, Guid.NewGuid()).Validate());
            // A folder path ending in an exclamation mark is refused too.
            Assert.Throws<ExportException>(() => factory.CreateVirtualMachinePathValidator(new VirtualBoxVirtualMachineLocation { Path = @"D:\VMs!", Name = "app" }, Guid.NewGuid()).Validate());
        }

        [Fact]
        public void VirtualBoxRefusesOnlyWindowsMachinesThatBootThroughUefi()
        {
            // Both dependencies are null, and the UEFI validator still runs without them.
            var factory = new VirtualBoxValidationFactory(null, null);

            // UEFI with a Windows family is refused, while the same family booting through BIOS
            // passes.
            Assert.Throws<ExportException>(() => factory.CreateVirtualBoxUefiPartitionValidator(BiosType.Uefi, OperatingSystemFamily.Win2012_R2).Validate());
            factory.CreateVirtualBoxUefiPartitionValidator(BiosType.Bios, OperatingSystemFamily.Win2012_R2).Validate();
        }

        [Fact]
        public void DisksOfTheMachineAlreadyInTheFolderCountAsFreeSpace()
        {
            // A unique temporary folder holds the existing disk file the validator should count.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "p8-free-" + Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllBytes(Path.Combine(folder, "disk0.vmdk"), new byte[3000]);
            // The image needs 2000 while the drive reports 1000 free. The 3000 bytes of
            // disk0.vmdk, matched by the *.vmdk pattern, count as free as well, so 1000 + 3000
            // covers 2000 and validation passes.
            var image = Image(true, 2000);
            var freeSpace = new Fake<IFreeSpaceRetriever>().Returns("GetAvailableFreeSpaceOn", 1000UL);

            new VirtualMachineFreeSpaceValidatorWindows(new[] { image }, freeSpace.Object, new IOFacade(), folder, "*.vmdk").Validate();
            File.Delete(Path.Combine(folder, "disk0.vmdk"));
            // Without the file, only 1000 is free against 2000 needed, so validation throws.
            Assert.ThrowsAny<Exception>(() => new VirtualMachineFreeSpaceValidatorWindows(new[] { image }, freeSpace.Object, new IOFacade(), folder, "*.vmdk").Validate());
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ExportOfImagesWithoutABaseImageCannotStart()
        {
            var full = new Fake<IRecoveryPoint>().Returns("get_VolumeImages", new[] { Image(true, 10) });
            var incrementalOnly = new Fake<IRecoveryPoint>().Returns("get_VolumeImages", new[] { Image(false, 10) });
            // The id full yields a recovery point holding a base image; any other id yields one
            // holding only an incremental image.
            var recoveryPoints = new Fake<IRecoveryPointsProvider>().On("GetRecoveryPoint", args => (string)args[0] == "full" ? full.Object : incrementalOnly.Object);
            var factory = new CanStartExportValidationFactory(new AgentsStorage(), recoveryPoints.Object);

            // With a base image in the chain, the export can start.
            factory.CreateCanStartExportValidator(Guid.NewGuid(), new AgentExportConfiguration(), new[] { "full" }, ExportJobPriority.Immediate).Validate();
            // The incremental image's chain holds no base image, so the validator refuses it.
            Assert.Throws<ExportException>(() => factory.CreateCanStartExportValidator(Guid.NewGuid(), new AgentExportConfiguration(), new[] { "incremental" }, ExportJobPriority.Immediate).Validate());
        }

        private static IVolumeImage Image(bool isBase, ulong size)
        {
            var image = new Fake<IVolumeImage>()
                .Returns("get_IsBaseImage", isBase)
                .Returns("get_Size", size)
                .Returns("get_VolumeName", new VolumeName { GuidName = "vol1" });
            // Registered after creation because the handler must return the fake's own object: the
            // chain is just this one image.
            image.On("GetImageChain", _ => new List<IVolumeImage> { image.Object });
            return image.Object;
        }
    }
}
