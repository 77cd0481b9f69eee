using System;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Implementation.Agents;
using Xunit;

namespace Replay.Core.Tests.P1
{
    /// <summary>
    /// Linking a protected virtual machine to the ESXi or Hyper-V host machine it runs on, in the started Core.
    /// </summary>
    public class HypervisorAssociationTests
    {
        [Fact]
        public void VirtualMachinesAreLinkedToAnEsxiAndAHyperVHost()
        {
            StartedCore.Run(() =>
            {
                Link(AgentType.EsxServer, MachineFlags.Vmware, VirtualMachineType.VmwareVm, MachineFlags.VmwareVm);
                Link(AgentType.HyperVServer, MachineFlags.HyperV, VirtualMachineType.HypervVm, MachineFlags.HyperVVm);
            });
        }

        private static void Link(AgentType hostType, MachineFlags hostFlags, VirtualMachineType vmType, MachineFlags vmFlag)
        {
            var host = Create(new AgentProtectionSettings { AgentType = hostType, DisplayName = "host", MachineFlags = hostFlags });
            var vm = (ProtectedAgent)Create(new AgentProtectionSettings { AgentType = AgentType.ProtectedAgent, DisplayName = "vm", MachineFlags = MachineFlags.IsVirtual, MachineDetails = vmType.ToString() });

            vm.AssociateWithHypervisor((IHypervisorAgent)host);

            Assert.Equal(host.Id, vm.Configuration.ProtectionSettings.Get().ParentAgentId);
            Assert.True(vm.Configuration.ProtectionSettings.Get().MachineFlags.HasFlag(vmFlag));
        }

        private static IAgent Create(AgentProtectionSettings settings)
        {
            settings.HostUri = new Uri("https://" + settings.DisplayName + ":8006/apprecovery/api/agent/");
            var agent = Container.Current.Resolve<IAgentFactory>().Create(Guid.NewGuid(), settings);
            agent.Configuration.ProtectionSettings.Set(settings);
            return agent;
        }
    }
}
