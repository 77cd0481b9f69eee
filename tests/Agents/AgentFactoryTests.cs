/*
 * AgentFactory is built with a fake client factory that returns one fake client and a fake
 * dependency injector. The first test maps each stored AgentType to its class. ProtectedAgent,
 * Replicated, HyperVVirtualMachine and ClusterQuorum each get their own class, and Unknown is
 * loaded as ProtectedAgent. It also checks that each created agent passes once through
 * InitializeObject. The second test checks that Sql has no agent and is refused.
 */
using System;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Clusters;
using Replay.Core.Implementation.HyperV.Agents;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    /// <summary>
    /// Loading the machines the Core protects: each stored protection setting gives back its kind of agent.
    /// </summary>
    public class AgentFactoryTests
    {
        /// <summary>
        /// The injector fake is shared by all creates within one test. xUnit makes a new instance
        /// per test, so its call count starts at zero.
        /// </summary>
        private readonly Fake<IDependencyInjector> _injector = new Fake<IDependencyInjector>();

        [Fact]
        public void StoredMachinesComeBackAsTheirKindOfAgent()
        {
            var factory = CreateFactory();

            var machine = factory.Create(Guid.NewGuid(), Settings(AgentType.ProtectedAgent));
            var replicated = factory.Create(Guid.NewGuid(), Settings(AgentType.Replicated));
            var virtualMachine = factory.Create(Guid.NewGuid(), Settings(AgentType.HyperVVirtualMachine));
            // AgentType.Unknown is not refused; it still loads as a ProtectedAgent.
            var failedBack = factory.Create(Guid.NewGuid(), Settings(AgentType.Unknown));
            var cluster = factory.Create(Guid.NewGuid(), Settings(AgentType.ClusterQuorum));

            Assert.IsType<ProtectedAgent>(machine);
            Assert.Equal(AgentType.ProtectedAgent, machine.AgentType);
            Assert.IsType<ReplicatedAgent>(replicated);
            Assert.Equal(AgentType.Replicated, replicated.AgentType);
            Assert.IsType<HyperVVirtualMachineAgent>(virtualMachine);
            Assert.IsType<ProtectedAgent>(failedBack);
            Assert.IsType<ClusterAgent>(cluster);
            // Five creates give five InitializeObject calls, so every agent is initialized exactly
            // once through the injector.
            Assert.Equal(5, _injector.Calls.FindAll(x => x == "InitializeObject").Count);
        }

        [Fact]
        public void MachineOfAKindWithoutAgentIsNotLoaded()
        {
            // No agent class exists for AgentType.Sql, so the factory throws NotSupportedException
            // instead of returning an agent.
            Assert.Throws<NotSupportedException>(() => CreateFactory().Create(Guid.NewGuid(), Settings(AgentType.Sql)));
        }

        private AgentFactory CreateFactory()
        {
            var clientFactory = new Fake<IAgentClientFactory>().Returns("Create", new Fake<IAgentClient>().Object);
            return new AgentFactory(clientFactory.Object, _injector.Object);
        }

        private static AgentProtectionSettings Settings(AgentType agentType)
        {
            // Only AgentType differs between the settings; the name and the REST address of the
            // agent are the same for every kind.
            return new AgentProtectionSettings { AgentType = agentType, DisplayName = "machine", HostUri = new Uri("https://machine:8006/apprecovery/api/agent/") };
        }
    }
}
