/*
 * Adds a protected machine to a started Core and renames it, then reads the new name from the
 * machine object and from the service's list of machines.
 */
using System;
using System.Linq;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Implementation.Agents;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    /// <summary>
    /// Renaming a protected machine in the started Core: the machine and the list of machines show the new name.
    /// </summary>
    public class AgentRenameTests
    {
        [Fact]
        public void ARenamedMachineShowsItsNewName()
        {
            StartedCore.Run(() =>
            {
                var service = Container.Current.Resolve<IAgentsService>();
                var settings = new AgentProtectionSettings { AgentType = AgentType.ProtectedAgent, DisplayName = "sales", HostUri = new Uri("https://sales:8006/apprecovery/api/agent/") };
                var agent = Container.Current.Resolve<IAgentFactory>().Create(Guid.NewGuid(), settings);
                // The settings are stored in the machine's configuration before AddAgent, in the
                // same order as the other tests that add machines.
                agent.Configuration.ProtectionSettings.Set(settings);
                service.AddAgent(agent, false);

                service.ChangeAgentDisplayName(agent, "sales-2");

                Assert.Equal("sales-2", agent.DisplayName);
                // Single also fails if the machine is listed twice or not at all.
                Assert.Equal("sales-2", service.GetAgentInfos().Single(x => x.Id == agent.Id).DisplayName);
            });
        }
    }
}
