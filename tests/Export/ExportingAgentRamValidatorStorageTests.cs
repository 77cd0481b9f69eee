/*
 * Asks ExportingAgentRamValidatorStorage for the validator matching the location's type and runs
 * it on a requested memory size in megabytes. The host reports 16 × 1024³ through FakeWmiWrapper.
 */
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Core.Contracts.Export;
using Replay.Core.Implementation.Export.Validation.ExportingAgentRam;
using Xunit;

namespace Replay.Core.Tests.Export
{
    /// <summary>
    /// The memory asked for an exported machine, checked by the kind of its target (validate export settings).
    /// </summary>
    public class ExportingAgentRamValidatorStorageTests
    {
        /// <summary>
        /// 16 × 1024 × 1024 × 1024, which as bytes is 16384 MB: 4096 MB fits below it and 32768 MB
        /// does not.
        /// </summary>
        private const ulong HostRam = 16UL * 1024 * 1024 * 1024;

        [Fact]
        public void HyperVMachineWithinTheHostMemoryPasses()
        {
            Validate(new HyperVVirtualMachineLocation { HyperVServerAddress = "hv01" }, 4096);
        }

        [Fact]
        public void HyperVMachineWithMoreMemoryThanTheHostIsRefused()
        {
            Assert.Throws<ExportException>(() => Validate(new HyperVVirtualMachineLocation { HyperVServerAddress = "hv01" }, 32768));
        }

        [Fact]
        public void HyperVMemoryMustBeEven()
        {
            // 4095 fits the host but is odd, so it fails.
            Assert.Throws<ExportException>(() => Validate(new HyperVVirtualMachineLocation { HyperVServerAddress = "hv01" }, 4095));
        }

        [Fact]
        public void VmwareWorkstationMemoryMustBeAMultipleOfFourMegabytes()
        {
            Validate(new VmwareWorkstationVirtualMachineLocation(), 2048);
            // 2048 is divisible by 4 and passes; 2050 is not and fails.
            Assert.Throws<ExportException>(() => Validate(new VmwareWorkstationVirtualMachineLocation(), 2050));
        }

        [Fact]
        public void TargetsWithoutOwnRuleOnlyKeepTheCommonRange()
        {
            // 2050 would fail the Workstation rule, but VirtualBox accepts it.
            Validate(new VirtualBoxVirtualMachineLocation(), 2050);
            // One below MinRamSizeMB and one above MaxRamSizeMB fail even without a
            // target-specific rule.
            Assert.ThrowsAny<System.Exception>(() => Validate(new VirtualBoxVirtualMachineLocation(), ExportingAgentRamValidatorBase.MinRamSizeMB - 1));
            Assert.ThrowsAny<System.Exception>(() => Validate(new VirtualBoxVirtualMachineLocation(), ExportingAgentRamValidatorBase.MaxRamSizeMB + 1));
        }

        private static void Validate(VirtualMachineLocation location, uint ramInMegabytes)
        {
            var host = new FakeWmiWrapper { Ram = HostRam };
            // The storage picks the validator from the location inside the configuration passed to
            // GetValidator.
            var storage = new ExportingAgentRamValidatorStorage(host);

            storage.GetValidator(new AgentExportConfiguration { Location = location, RamInMegabytes = ramInMegabytes }).Validate();
        }
    }
}
