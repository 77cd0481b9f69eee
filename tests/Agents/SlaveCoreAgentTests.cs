/*
 * Tests of the agent kept for a machine replicated from a master Core, and of a failback request.
 * The first test builds agents through SlaveCoreAgentFactory over a ConfigurationService rooted in
 * a per-test temporary folder. Every Create on the same agent reads from that folder, so a fresh
 * instance stands for a restart. The second test runs in a started Core and expects a failback
 * naming an unknown master Core to throw while the machine stays a failover machine.
 */
using System;
using System.IO;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Replication;
using Replay.Core.Implementation.Agents;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    /// <summary>
    /// A machine replicated from a master Core: what its master sent is kept for the next start, until its data is deleted.
    /// </summary>
    public class SlaveCoreAgentTests : IDisposable
    {
        /// <summary>
        /// A GUID in "N" format gives 32 hex digits without hyphens, so each test instance gets its
        /// own folder and no persisted agent data is shared.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p1-slave-agent-test-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // The check lets Dispose succeed when a test never wrote anything; the recursive
            // delete removes whatever the agent saved.
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        private ISlaveCoreAgentImplementation Create(IAgent agent)
        {
            // A new factory and ConfigurationService are built on every call, so the folder is the
            // only state carried from one instance to the next.
            return new SlaveCoreAgentFactory(new ConfigurationService(_folder), new Fake<IContainer>().Object).Create(agent);
        }

        [Fact]
        public void AReplicatedMachineKeepsTheMetadataItsMasterSentUntilItsDataIsDeleted()
        {
            var masterId = Guid.NewGuid();
            // The master id set here is what the restarted instance must report as
            // ReplicatedFromCoreId.
            var replication = new Fake<IConfigurator<AgentReplicationSettings>>()
                .Returns("Get", new AgentReplicationSettings { RemoteCoreSummaryInfo = new RemoteCoreSummaryInfo { Id = masterId } });
            var configuration = new Fake<IAgentConfigurationController>().Returns("get_ReplicationSettings", replication.Object);
            var agent = new Fake<IAgent>().Returns("get_Id", Guid.NewGuid()).Returns("get_Configuration", configuration.Object).Object;

            var info = new RemoteReplicatedAgentInfo();
            info.RemoteReplicatedAgentData.AgentMetadata = new AgentMetadata { HostName = "machine1" };
            // This instance only writes the received info and is then dropped.
            Create(agent).UpdateAgentInfo(info);

            var afterRestart = Create(agent);
            Assert.Equal(masterId, afterRestart.ReplicatedFromCoreId);
            Assert.Equal("machine1", afterRestart.GetMetadata().HostName);

            // After the data file is deleted, a third instance over the same folder must have no
            // metadata at all.
            afterRestart.DeleteAgentDataFile();
            Assert.Null(Create(agent).GetMetadata());
        }

        [Fact]
        public void AFailbackWhoseMasterCoreIsNotWorkingKeepsTheFailoverMachine()
        {
            StartedCore.Run(() =>
            {
                var settings = new AgentProtectionSettings { AgentType = AgentType.Failover, DisplayName = "sales", HostUri = new Uri("https://sales:8006/apprecovery/api/agent/") };
                var agent = Container.Current.Resolve<IAgentFactory>().Create(Guid.NewGuid(), settings);
                agent.Configuration.ProtectionSettings.Set(settings);
                Container.Current.Resolve<IAgentsService>().AddAgent(agent, false);

                // The master Core id is a fresh GUID that nothing knows, so the failback is
                // expected to fail with KeyNotFoundException.
                Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => Container.Current.Resolve<IReplicatedAgentsService>().MakeFailedOverAgentFailback(Guid.NewGuid(), agent.Id));

                // The failed call must leave the agent registered with its Failover type.
                Assert.Equal(AgentType.Failover, Container.Current.Resolve<IAgentsProvider>().AllKnownAgents[agent.Id].AgentType);
            });
        }
    }
}
