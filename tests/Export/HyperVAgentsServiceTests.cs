/*
 * Tests of HyperVAgentsService, each building the service with fakes and passing null for every
 * dependency that the case does not reach. ValidateHyperVAgents is checked two ways: with a
 * cluster node whose pairing result lists the state of each node's agent service, and with a host
 * whose connection check throws. DeleteSmbAgents is given one SMB server node and one ordinary
 * machine, both held in a real AgentsStorage. CreateAgentsForClusterNodes is given a node that is
 * Down or Paused. The fakes capture the arguments of Delete and GenerateEvent, so the tests can
 * check what was removed and which event was raised.
 */
using System;
using Replay.Common.Contracts.CollectionDataContracts;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.WhiteLabeling;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.HyperV;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Export
{
    /// <summary>
    /// Validating a Hyper-V host or cluster node before it is added, and removing the SMB servers that hold machine files.
    /// </summary>
    public class HyperVAgentsServiceTests
    {
        [Fact]
        public void ClusterNodeIsValidOnlyWhenTheAgentServiceRunsOnEveryNode()
        {
            var descriptor = AgentDescriptor.GetHyperVClusterNodeDescriptor("user", "secret", null, "node1", 8006);
            // The ClusterNode flag is OR-ed into the descriptor's flags. Only with it set does the
            // result depend on the faked CheckAgentPairing states below.
            descriptor.MachineFlags |= MachineFlags.ClusterNode;

            // Both node agents are Running, so the cluster validates.
            Assert.True(Service(Pairing(State.Running, State.Running)).ValidateHyperVAgents(descriptor, CancellationToken.None));
            // A single Stopped node agent is enough to make the whole cluster invalid.
            Assert.False(Service(Pairing(State.Running, State.Stopped)).ValidateHyperVAgents(descriptor, CancellationToken.None));
        }

        [Fact]
        public void HostWithoutReachableAgentIsNotValid()
        {
            // VerifyConnect throws, and the service must turn that into a false result: an
            // escaping exception would fail the test before Assert.False runs.
            var connectionHelper = new Fake<IAgentsConnectionHelper>().On("VerifyConnect", _ => { throw new InvalidOperationException("no agent"); });
            var service = new HyperVAgentsService(null, connectionHelper.Object, null, null, null, null, null, null);

            Assert.False(service.ValidateHyperVAgents(AgentDescriptor.GetHyperVServerDescriptor("user", "secret", "host", "host", 8006), CancellationToken.None));
            // After a failed connect the pairing check is never called, so validation stops at the
            // first failing step.
            Assert.DoesNotContain("CheckAgentPairing", connectionHelper.Calls);
        }

        [Fact]
        public void OnlySmbServerNodesAreRemovedAndTheirRecoveryPointsKept()
        {
            var smbNode = Agent(MachineFlags.RelatedSmbServerNode);
            var protectedMachine = Agent(MachineFlags.None);
            var storage = new AgentsStorage();
            storage.Add(smbNode.Object);
            storage.Add(protectedMachine.Object);
            // This stays null unless Delete is called on the SMB node.
            object[] deleteArguments = null;
            smbNode.On("Delete", args => { deleteArguments = args; return null; });
            Type raisedEvent = null;
            var events = new Fake<IEventGenerator>().On("GenerateEvent", args => { raisedEvent = (Type)args[0]; return null; });
            // The agents service hands out the real storage, so the service can find both agents
            // from the id strings it is given.
            var agentsService = new Fake<IAgentsServiceImplementation>().Returns("get_AgentsProvider", storage);
            // The configuration folder is named with a fresh GUID, so runs do not share
            // white-labeling settings on disk.
            var whiteLabeling = new WhiteLabelingService(new ConfigurationService(Path.Combine(Path.GetTempPath(), "p8-smb-" + Guid.NewGuid().ToString("N"))));
            var service = new HyperVAgentsService(agentsService.Object, null, null, whiteLabeling, null, events.Object, null, null);

            var response = service.DeleteSmbAgents(new StringCollection { smbNode.Object.Id.ToString(), protectedMachine.Object.Id.ToString() });

            // Delete ran once on the SMB node, with exactly two arguments, both false.
            Assert.Equal(new object[] { false, false }, deleteArguments);
            // The machine without the RelatedSmbServerNode flag is left in place.
            Assert.DoesNotContain("Delete", protectedMachine.Calls);
            // Error is set and the removing-failed event is raised, even though the SMB node's
            // Delete did run.
            Assert.NotNull(response.Error);
            Assert.Equal(typeof(SmbServerAgentRemovingFromProtectionFailedEvent), raisedEvent);
        }

        [Fact]
        public void ClusterWithANodeThatIsNotUpIsNotAddedAndItsNewAgentsAreRemovedKeepingRecoveryPoints()
        {
            object[] clusterDeleteArguments = null;
            // The cluster agent records the arguments of its Delete so the test can check how the
            // partly added cluster was removed.
            var clusterAgent = new Fake<IHyperVClusterAgent>().On("Delete", args => { clusterDeleteArguments = args; return null; });
            var serverAgent = new Fake<IHyperVServerAgent>().Returns("get_ClusterAgent", clusterAgent.Object);
            // Every dependency is null, so the check of node states must fail before any of them
            // is used.
            var service = new HyperVAgentsService(null, null, null, null, null, null, null, null);
            var nodes = new[] { new ClusterNode { Name = "node1", State = ClusterNodeState.Down } };

            // A single node that is not Up makes the whole call throw InvalidOperationException.
            var error = Assert.Throws<InvalidOperationException>(() => service.CreateAgentsForClusterNodes(serverAgent.Object, new AddAgentRequest(), nodes));

            // The message names both the offending state and the node, here Down and node1.
            Assert.Contains("Down", error.Message);
            Assert.Contains("node1", error.Message);
            // The cluster agent reached through the server agent's ClusterAgent is deleted with
            // two false arguments.
            Assert.Equal(new object[] { false, false }, clusterDeleteArguments);
        }

        [Fact]
        public void StandaloneHostThatRunsClusterMachinesStaysWhenItsNodesCanNotBeAdded()
        {
            // This machine is reported as a cluster virtual machine, which is what makes its host
            // worth keeping.
            var machine = new Fake<IHyperVVirtualMachineAgent>().Returns("get_ResourceType", VirtualMachineResourceType.ClusterVirtualMachine);
            var hostWithClusterMachines = new Fake<IHyperVServerAgent>().Returns("get_VirtualMachineAgents", new[] { machine.Object });
            var emptyHost = new Fake<IHyperVServerAgent>().Returns("get_VirtualMachineAgents", new IHyperVVirtualMachineAgent[0]);
            var service = new HyperVAgentsService(null, null, null, null, null, null, null, null);
            // Paused counts as not up, just as Down does.
            var nodes = new[] { new ClusterNode { Name = "node1", State = ClusterNodeState.Paused } };

            Assert.Throws<InvalidOperationException>(() => service.CreateAgentsForClusterNodes(hostWithClusterMachines.Object, new AddAgentRequest(), nodes));
            Assert.Throws<InvalidOperationException>(() => service.CreateAgentsForClusterNodes(emptyHost.Object, new AddAgentRequest(), nodes));

            // The host that runs cluster machines still throws but is not deleted.
            Assert.DoesNotContain("Delete", hostWithClusterMachines.Calls);
            // The host with no machines is deleted.
            Assert.Contains("Delete", emptyHost.Calls);
        }

        /// <summary>
        /// Each call gives a new Id, so two agents made here never collide in storage.
        /// </summary>
        private static Fake<IProtectedAgent> Agent(MachineFlags flags)
        {
            return new Fake<IProtectedAgent>()
                .Returns("get_Id", Guid.NewGuid())
                .Returns("get_DisplayName", "server")
                .Returns("get_AgentType", AgentType.Windows)
                .Returns("get_MachineFlags", flags);
        }

        /// <summary>
        /// Only the connection helper is real in this service. ValidateHyperVAgents on a cluster
        /// node reads its result from CheckAgentPairing.
        /// </summary>
        private static HyperVAgentsService Service(AgentPairingCheckResult pairing)
        {
            var connectionHelper = new Fake<IAgentsConnectionHelper>().Returns("CheckAgentPairing", pairing);
            return new HyperVAgentsService(null, connectionHelper.Object, null, null, null, null, null, null);
        }

        /// <summary>
        /// Nodes are named node0, node1 and so on, all Up, with one agent service state per
        /// argument. For example, Pairing(Running, Stopped) gives node0 Running and node1 Stopped
        /// inside a clustered server summary.
        /// </summary>
        private static AgentPairingCheckResult Pairing(params State[] nodeAgentStates)
        {
            var nodes = new ClusterNodesCollection();
            nodes.AddRange(nodeAgentStates.Select((state, i) => new ClusterNode { Name = "node" + i, State = ClusterNodeState.Up, AgentServiceState = state }));
            return new AgentPairingCheckResult
            {
                AgentSummaryMetadata = new AgentSummaryMetadata
                {
                    HyperVServerMetadata = new HyperVServerSummary { IsClustered = true, ClusterNodes = nodes },
                },
            };
        }
    }
}
