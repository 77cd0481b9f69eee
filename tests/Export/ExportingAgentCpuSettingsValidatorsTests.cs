/*
 * Runs the CPU settings validators for Hyper-V and VMware Workstation on an
 * AgentExportConfiguration built from a processor count and cores per processor. FakeWmiWrapper
 * supplies the Hyper-V host's core count.
 */
using System;
using Replay.Common.Contracts.Virtualization;
using Replay.Core.Contracts.Export;
using Replay.Core.Implementation.Export.Validation.ExportingCpuSettings;
using Xunit;

namespace Replay.Core.Tests.Export
{
    /// <summary>
    /// The processors asked for an exported machine (validate export settings): powers of two, and no more than the target takes.
    /// </summary>
    public class ExportingAgentCpuSettingsValidatorsTests
    {
        [Theory]
        [InlineData(2u, 4u)]
        [InlineData(1u, 6u)]
        public void HyperVMachineWithinTheHostCoresPasses(uint cpuCount, uint coresPerCpu)
        {
            // 2 × 4 = 8 and 1 × 6 = 6 processors, both within the 8 host cores.
            new HyperVExportingAgentCpuSettingsValidator(new FakeWmiWrapper { Cores = 8 }, Configuration(cpuCount, coresPerCpu)).Validate();
        }

        [Fact]
        public void HyperVMachineWithMoreProcessorsThanTheHostHasIsRefused()
        {
            // 4 × 4 = 16 processors exceed the 8 host cores.
            Assert.ThrowsAny<Exception>(() => new HyperVExportingAgentCpuSettingsValidator(new FakeWmiWrapper { Cores = 8 }, Configuration(4, 4)).Validate());
        }

        [Theory]
        [InlineData(3u, 1u)]
        [InlineData(1u, 5u)]
        public void CpuCountsThatAreNoPowerOfTwoAreRefused(uint cpuCount, uint coresPerCpu)
        {
            // 64 host cores leave room, so these cases fail on the counts themselves: 3 processors
            // of 1 core, and 1 processor of 5 cores.
            Assert.Throws<ArgumentException>(() => new HyperVExportingAgentCpuSettingsValidator(new FakeWmiWrapper { Cores = 64 }, Configuration(cpuCount, coresPerCpu)).Validate());
        }

        [Fact]
        public void OlderVmwareWorkstationTakesEightProcessorsAndNewerSixteen()
        {
            var configuration = Configuration(4, 4);

            // The same 16 processors from 4 × 4 are refused for Version9 and accepted for
            // Version12.
            Assert.ThrowsAny<Exception>(() => new VmwareWorkstationExportingAgentCpuSettingsValidator(configuration, new VmwareWorkstationVirtualMachineLocation { Version = VmwareVersion.Version9 }).Validate());
            new VmwareWorkstationExportingAgentCpuSettingsValidator(configuration, new VmwareWorkstationVirtualMachineLocation { Version = VmwareVersion.Version12 }).Validate();
        }

        private static AgentExportConfiguration Configuration(uint cpuCount, uint coresPerCpu)
        {
            return new AgentExportConfiguration { CpuCount = cpuCount, CoresPerCpu = coresPerCpu };
        }
    }
}
