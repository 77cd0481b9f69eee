using System;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Rollback;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Rollback;
using Xunit;

namespace Replay.Core.Tests.P6
{
    /// <summary>
    /// The warnings the started Core gives before a restore onto a machine whose databases it has to dismount.
    /// </summary>
    public class RemountDatabasesWarningTests
    {
        [Fact]
        public void AMachineWhoseMetadataCantBeReadIsNamedInTheWarning()
        {
            StartedCore.Run(() =>
            {
                var settings = new AgentProtectionSettings { AgentType = AgentType.ProtectedAgent, DisplayName = "sql01", HostUri = new Uri("https://sql01:8006/apprecovery/api/agent/") };
                var agent = Container.Current.Resolve<IAgentFactory>().Create(Guid.NewGuid(), settings);
                agent.Configuration.ProtectionSettings.Set(settings);
                Container.Current.Resolve<IAgentsService>().AddAgent(agent, false);

                var response = Container.Current.Resolve<IRemountDatabasesBuilder>()
                    .BuildRemountDatabasesList(new RollbackJobRequest { Target = new RollbackTarget { AgentId = agent.Id } }, null);

                Assert.Contains("Failed to analyze data of sql01.", Assert.Single(response.RemountDatabaseWarnings).Message);
            });
        }
    }
}
