/*
 * Checks linking a protected virtual machine to the host it runs on and undoing the link, once for
 * an ESXi host and once for a Hyper-V host. Link makes both machines with Create and links them.
 * It checks that linking sets the parent id and the matching machine flag, and that unlinking
 * clears both.
 */
using System;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Implementation.Agents;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    /// <summary>
    /// Linking a protected virtual machine to the ESXi or Hyper-V host machine it runs on, and unlinking it, in the started Core.
    /// </summary>
    public class HypervisorAssociationTests
    {
        [Fact]
        public void VirtualMachinesAreLinkedToAnEsxiAndAHyperVHostAndUnlinked()
        {
            StartedCore.Run(() =>
            {
                Link(new AgentDescriptor { AgentType = AgentType.EsxServer, DisplayName = "esxi" }, VirtualMachineType.VmwareVm, MachineFlags.VmwareVm);
                Link(AgentDescriptor.GetHyperVServerDescriptor("user", "secret", "hyperv", "hyperv", 8006), VirtualMachineType.HypervVm, MachineFlags.HyperVVm);
            });
        }

        private static void Link(AgentDescriptor hostDescriptor, VirtualMachineType vmType, MachineFlags vmFlag)
        {
            var host = Create(hostDescriptor, null);
            // The machine details string is the name of the virtual machine type, such as
            // "VmwareVm". The casts expect the factory to return a ProtectedAgent for the machine
            // and a hypervisor agent for the host, and they throw otherwise.
            var vm = (ProtectedAgent)Create(AgentDescriptor.GetProtectedAgentDescriptor("user", "secret", "vm", "vm", 8006), vmType.ToString());

            vm.AssociateWithHypervisor((IHypervisorAgent)host);

            Assert.Equal(host.Id, vm.Configuration.ProtectionSettings.Get().ParentAgentId);
            Assert.True(vm.Configuration.ProtectionSettings.Get().MachineFlags.HasFlag(vmFlag));

            vm.DissociateFromHypervisor();

            // Unlinking resets the parent id to Guid.Empty rather than keeping the old host's id.
            Assert.Equal(Guid.Empty, vm.Configuration.ProtectionSettings.Get().ParentAgentId);
            Assert.False(vm.Configuration.ProtectionSettings.Get().MachineFlags.HasFlag(vmFlag));
        }

        /// <summary>
        /// The machine as the agents service makes it from the descriptor of an added machine.
        /// </summary>
        private static IAgent Create(AgentDescriptor descriptor, string machineDetails)
        {
            var settings = new AgentProtectionSettings { AgentType = descriptor.AgentType, DisplayName = descriptor.DisplayName, MachineFlags = descriptor.MachineFlags, MachineDetails = machineDetails };
            settings.HostUri = new Uri("https://" + settings.DisplayName + ":8006/apprecovery/api/agent/");
            var agent = Container.Current.Resolve<IAgentFactory>().Create(Guid.NewGuid(), settings);
            agent.Configuration.ProtectionSettings.Set(settings);
            return agent;
        }
    }
}
