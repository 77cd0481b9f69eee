/*
 * Checks how the volume job request factory maps a disk group name to the content parameters of
 * the volume it creates. Every call here passes null as the second argument, and the first test
 * reuses one creation-parameters object across groups.
 */
using System;
using Replay.Common.Contracts.Appliance;
using Replay.Core.Contracts.Appliance.Ftbu;
using Replay.Core.Contracts.Appliance.VirtualDiskContent.ContentParameters;
using Replay.Core.Implementation.Appliance.Jobs;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public class CreateApplianceVolumeJobRequestFactoryTests
    {
        [Fact]
        public void EachDiskGroupGetsItsContent()
        {
            var factory = new CreateApplianceVolumeJobRequestFactory();
            var parameters = new VirtualDiskCreationParametersBase { DiskSize = 10 };

            // WINBCK and VM yield content typed as Windows backup and virtual standby volumes.
            Assert.Equal(ApplianceVolumeTypes.WindowsBackup, factory.GetCreateApplianceVolumeJobRequest("WINBCK", null, parameters).ContentParameters.ApplianceVolumeType);
            Assert.Equal(ApplianceVolumeTypes.VirtualStandby, factory.GetCreateApplianceVolumeJobRequest("VM", null, parameters).ContentParameters.ApplianceVolumeType);

            // BMR yields RASR content that updates the provisioning configuration and is not
            // marked as a USB key.
            var rasr = (RasrContentParameters)factory.GetCreateApplianceVolumeJobRequest("BMR", null, parameters).ContentParameters;
            Assert.True(rasr.UpdateProvisioningConfiguration);
            Assert.False(rasr.IsRasrUsbKey);

            // REPO needs the repository request. Its Id and Name become the content's repository
            // id and name, and the creation parameters are passed through as the same instance.
            var repository = factory.GetCreateApplianceVolumeJobRequest("REPO", null, parameters, new RepositoryCreationOrExtendRequest { Id = "r1", Name = "Repo" });
            var content = (RepositoryContentParameters)repository.ContentParameters;
            Assert.Same(parameters, repository.CreationParameters);
            Assert.Equal("r1", content.RepositoryId);
            Assert.Equal("Repo", content.RepositoryName);
            Assert.Equal(ApplianceVolumeTypes.Repository, content.ApplianceVolumeType);
        }

        [Fact]
        public void UnknownGroupOrRepositoryWithoutRequestIsRefused()
        {
            var factory = new CreateApplianceVolumeJobRequestFactory();
            var parameters = new VirtualDiskCreationParametersBase();

            // An unrecognised group name throws InvalidOperationException. REPO without the
            // request throws ArgumentNullException.
            Assert.Throws<InvalidOperationException>(() => factory.GetCreateApplianceVolumeJobRequest("DATA", null, parameters));
            Assert.Throws<ArgumentNullException>(() => factory.GetCreateApplianceVolumeJobRequest("REPO", null, parameters));
        }
    }
}
