using System;
using System.Linq;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Export.VirtualStandbyTarget;
using Replay.Core.Implementation.Agents;
using Xunit;

namespace Replay.Core.Tests.Export
{
    /// <summary>
    /// The status of the standby machines in the started Core: a kind of target without standby operations (Workstation) is
    /// left out, and the ESXi and Hyper-V standbys still report their (unreachable) hosts.
    /// </summary>
    public class VirtualStandbyStatusTests
    {
        [Fact]
        public void StatusOfEsxiAndHyperVStandbysComesBackBesideAWorkstationOne()
        {
            StartedCore.Run(() =>
            {
                var esxi = AddStandby("esxi", new VmwareEsxVirtualMachineLocation { VcenterHost = "localhost", VcenterPort = 1, UserName = "root", Password = "secret", Name = "standby-esxi" });
                var hyperV = AddStandby("hyperv", new HyperVVirtualMachineLocation { HyperVServerAddress = "localhost", UserName = "admin", Password = "secret", Name = "standby-hyperv" });
                var workstation = AddStandby("workstation", new VmwareWorkstationVirtualMachineLocation { Path = System.IO.Path.GetTempPath(), Name = "standby-workstation" });

                var status = Container.Current.Resolve<IExportSchedulerService>()
                    .GetAgentVirtualStandbyTargetStatus(new StringCollection { esxi.ToString(), hyperV.ToString(), workstation.ToString() });

                Assert.Equal(2, status.Count);
                Assert.Equal(HypervisorStatus.NotConnected, status.Single(s => s.AgentId == esxi).HypervisorStatus);
                Assert.Equal(HypervisorStatus.NotPresent, status.Single(s => s.AgentId == hyperV).HypervisorStatus);
            });
        }

        private static Guid AddStandby(string name, VirtualMachineLocation location)
        {
            var settings = new AgentProtectionSettings { AgentType = AgentType.ProtectedAgent, DisplayName = name, HostUri = new Uri("https://" + name + ":8006/apprecovery/api/agent/") };
            var agent = Container.Current.Resolve<IAgentFactory>().Create(Guid.NewGuid(), settings);
            agent.Configuration.ProtectionSettings.Set(settings);
            Container.Current.Resolve<IAgentsService>().AddAgent(agent, false);
            // A Hyper-V standby is kept as set while its host answered (its RAM check asks the host, which is down now).
            agent.Configuration.OfExport.Change(c => { c.AgentId = agent.Id; c.IsAllowed = true; c.Location = location; c.RamInMegabytes = 2048; }, !(location is HyperVVirtualMachineLocation));
            return agent.Id;
        }
    }
}
