using Replay.Common.Contracts.Metadata;
using Replay.Core.Implementation.ApplicationSupport;
using Replay.Core.Implementation.VSphere;
using Xunit;

namespace Replay.Core.Tests.VSphere
{
    /// <summary>
    /// The application support of an ESXi virtual machine protected without an agent, as its agent client updates it.
    /// </summary>
    public class EsxApplicationSupportTests
    {
        [Fact]
        public void AVirtualMachineWithoutAGuestAddressGetsTheServersErrorInItsApplicationSupport()
        {
            var metadata = new AgentMetadataEsxVirtualMachine();
            var credentials = new MetadataCredentials { DefaultCredentials = new BaseCredentials { UserName = "admin", PasswordDecrypted = "secret" } };

            new RemoteVolumeMetadataService(null, null, null).UpdateVolumeAssociationsAndPhysicalPaths(metadata, null, credentials, null);

            Assert.Equal(VSphereLocalization.ErrorVirtualMachineAddress, metadata.ApplicationSupportStatus.ErrorDetails.Message);
            Assert.True(metadata.ApplicationSupportStatus.IsEnabled);
        }
    }
}
