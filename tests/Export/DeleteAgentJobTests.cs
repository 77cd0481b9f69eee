/*
 * Tests removing a machine from the Core through DeleteAgentJob and DeleteHyperVAgentJob against a
 * real AgentsStorage. The event raiser fake logs, at each event, whether the storage still holds
 * the agent. The Job wrapper calls DeleteAgent directly and HyperVJob calls JobActionInternal, so
 * both run synchronously. Tests check the event order around removal, the not-found case for an
 * unknown id with no events raised, and that a failing Hyper-V removal throws out of its job.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Replay.Common.WhiteLabeling;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Agents.Jobs;
using Replay.Core.Contracts.HyperV;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Agents.Jobs;
using Replay.Core.Implementation.HyperV;
using Replay.Core.Tests.RecoveryPoints;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Export
{
    /// <summary>
    /// Removing a machine from the Core (the base of the Hyper-V host and machine removals: delete host or VM protection).
    /// </summary>
    public class DeleteAgentJobTests
    {
        [Fact]
        public void MachineLeavesTheStorageBetweenTheDeletingAndDeletedEvents()
        {
            var agentId = Guid.NewGuid();
            // The agent needs a configuration controller with a protection settings configurator,
            // because the removal reaches it. Its values are not checked.
            var agent = new Fake<IAgent>().Returns("get_Id", agentId).Returns("get_DisplayName", "vm1")
                .Returns("get_Configuration", new Fake<IAgentConfigurationController>().Returns("get_ProtectionSettings", new Fake<IConfigurator<AgentProtectionSettings>>().Object).Object);
            var storage = new AgentsStorage();
            storage.Add(agent.Object);
            var events = new List<string>();
            // Each handler notes whether the storage still contains the agent at that moment. The
            // deleting handler also notes the DeleteRecoveryPoints flag from its event args.
            var raiser = new Fake<IAgentsServiceEventsRaiser>()
                .On("OnAgentDeleting", args => { events.Add("deleting:" + storage.AllAgents.ContainsKey(agentId) + ":" + ((AgentEventArgs)args[0]).DeleteRecoveryPoints); return null; })
                .On("OnAgentDeleted", args => { events.Add("deleted:" + storage.AllAgents.ContainsKey(agentId)); return null; });

            var job = new Job(Request(agentId, false)) { AgentsStorage = storage, AgentsServiceEventsRaiser = raiser.Object };
            job.Run();

            // "Deleting" fires while the agent is still stored and carries the request's false
            // flag. "Deleted" fires only after it is removed.
            Assert.Equal(new[] { "deleting:True:False", "deleted:False" }, events);
            Assert.False(storage.AllKnownAgents.ContainsKey(agentId));
            // Removal must also clear the agent's info cache.
            Assert.Contains("RemoveAgentInfoCache", agent.Calls);
        }

        [Fact]
        public void MachineTheCoreNoLongerKnowsIsReportedAsNotFound()
        {
            var raiser = new Fake<IAgentsServiceEventsRaiser>();
            var job = new Job(Request(Guid.NewGuid(), true))
            {
                // The storage is empty, so the id in the request is unknown.
                AgentsStorage = new AgentsStorage(),
                AgentsServiceEventsRaiser = raiser.Object,
                AgentNotFoundExceptionFactory = new AgentNotFoundExceptionFactory(new WhiteLabelingService(new ConfigurationService(Path.Combine(Path.GetTempPath(), "p8-delete-" + Guid.NewGuid().ToString("N"))))),
            };

            // ThrowsAny also accepts exceptions derived from AgentNotFoundException.
            Assert.ThrowsAny<AgentNotFoundException>(() => job.Run());
            // No event at all may be raised for an unknown agent.
            Assert.Empty(raiser.Calls);
        }

        [Fact]
        public void AHyperVMachineWhoseRemovalFailsFailsItsJob()
        {
            var agentId = Guid.NewGuid();
            var storage = new AgentsStorage();
            storage.Add(new Fake<IAgent>().Returns("get_Id", agentId).Returns("get_DisplayName", "vm1").Object);
            // The deleting event throws. The Hyper-V job's body must let the exception escape.
            var raiser = new Fake<IAgentsServiceEventsRaiser>().On("OnAgentDeleting", _ => { throw new InvalidOperationException("machine is busy"); });
            var request = new DeleteHyperVAgentJobRequest();
            request.AgentIds.Add(agentId);
            var job = new HyperVJob(request) { AgentsStorage = storage, AgentsServiceEventsRaiser = raiser.Object };

            Assert.Throws<InvalidOperationException>(() => job.Run());
        }

        /// <summary>
        /// Builds a request for a single agent with the given recovery point deletion flag.
        /// </summary>
        private static DeleteAgentJobRequest Request(Guid agentId, bool deleteRecoveryPoints)
        {
            var request = new DeleteAgentJobRequest { DeleteRecoveryPoints = deleteRecoveryPoints };
            request.AgentIds.Add(agentId);
            return request;
        }

        /// <summary>
        /// Runs the job's own removal step directly, as its background task would.
        /// </summary>
        private sealed class Job : DeleteAgentJob
        {
            /// <summary>
            /// Exposes the protected removal step for the tests.
            /// </summary>
            public Job(DeleteAgentJobRequest request)
                : base(request)
            {
            }

            public void Run()
            {
                DeleteAgent();
            }
        }

        /// <summary>
        /// Runs the Hyper-V removal job's whole body, not only DeleteAgent.
        /// </summary>
        private sealed class HyperVJob : DeleteHyperVAgentJob
        {
            public HyperVJob(DeleteHyperVAgentJobRequest request)
                : base(request)
            {
            }

            public void Run()
            {
                JobActionInternal();
            }
        }
    }
}
