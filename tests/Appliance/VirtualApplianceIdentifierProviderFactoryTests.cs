/*
 * Checks that the identifier provider factory picks a provider from the hypervisor type in the
 * core summary metadata. Hyper-V and ESX give providers of different types, and a physical machine
 * is refused with an exception.
 */
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.WmiApi;
using Replay.Core.Contracts.Appliance.Virtual;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Implementation.Appliance.Virtual;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public class VirtualApplianceIdentifierProviderFactoryTests
    {
        private static VirtualApplianceIdentifierProviderFactory Factory(VirtualMachineType type)
        {
            // The metadata cache fake is set up to answer GetCoreSummaryMetadata with a summary
            // carrying only the given machine type.
            var metadata = new Fake<IMetadataCacheService>().Returns("GetCoreSummaryMetadata", new CoreSummaryMetadata { VirtualMachineType = type });
            return new VirtualApplianceIdentifierProviderFactory(new Fake<IWmiWrapperFactory>().Object, metadata.Object);
        }

        [Fact]
        public void HyperVAndEsxAppliancesReadTheirSerialNumberEachTheirWay()
        {
            Assert.NotEqual(Factory(VirtualMachineType.HyperV).GetProvider().GetType(), Factory(VirtualMachineType.Esx).GetProvider().GetType());
        }

        [Fact]
        public void AnApplianceOnAnotherHypervisorIsNotSupported()
        {
            // GetProvider, not the factory constructor, is where the exception is expected.
            Assert.Throws<NotSupportedVirtualApplianceConfigurationException>(() => Factory(VirtualMachineType.Physical).GetProvider());
        }
    }
}
