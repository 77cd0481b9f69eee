/*
 * Builds transfer requests for a protected agent whose configuration is assembled from fakes with
 * two protection groups. CreateFor yields one request per group in the configured order, each
 * carrying the group's volumes and the agent's transfer priority. Create builds the request for
 * one named group and falls back to DefaultPriority when the agent has no transfer configuration.
 * It throws InvalidOperationException for a group the agent lacks.
 */
using System;
using System.Linq;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.Transfer.Queuing.Implementation;
using Replay.Core.Implementation.Transfer.Scheduling.Planning.Implementation;
using Replay.Core.Tests.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    /// <summary>
    /// Scheduled snapshots: one transfer request per protection group of each protected machine.
    /// </summary>
    public class TransferRequestsFactoryTests
    {
        /// <summary>
        /// The group ids are shared between the agent built below and the assertions, which match
        /// requests to groups by them.
        /// </summary>
        private static readonly Guid SystemGroup = Guid.NewGuid();
        private static readonly Guid DataGroup = Guid.NewGuid();

        /// <summary>
        /// The system group holds C: and the data group holds D: and E:. The agent's configuration
        /// answers protection and transfer queries with these objects, and the transfer
        /// configuration may be null.
        /// </summary>
        private static IProtectedAgent Agent(Guid id, AgentTransferConfiguration transfer)
        {
            var protection = new AgentProtectionConfiguration
            {
                ProtectionGroups = new AgentProtectionGroupConfigurationCollection
                {
                    new AgentProtectionGroupConfiguration { Id = SystemGroup, VolumeNames = new AgentVolumeCollection { new AgentVolume(@"\\?\Volume{c}\", "C:", Guid.NewGuid()) } },
                    new AgentProtectionGroupConfiguration { Id = DataGroup, VolumeNames = new AgentVolumeCollection { new AgentVolume(@"\\?\Volume{d}\", "D:", Guid.NewGuid()), new AgentVolume(@"\\?\Volume{e}\", "E:", Guid.NewGuid()) } }
                }
            };
            var configuration = new Fake<IAgentConfigurationController>()
                .Returns("get_OfProtection", new Fake<IAgentProtectionConfigurator>().Returns("Get", protection).Object)
                .Returns("get_OfTransfer", new Fake<IAgentTransferConfigurator>().Returns("Get", transfer).Object)
                .Object;
            return new Fake<IProtectedAgent>().Returns("get_Id", id).Returns("get_Configuration", configuration).Object;
        }

        [Fact]
        public void EachProtectionGroupGetsARequestWithItsVolumesAndTheMachinesPriority()
        {
            var agentId = Guid.NewGuid();

            var requests = new TransferRequestsFactory().CreateFor(Agent(agentId, new AgentTransferConfiguration { Priority = 2 })).ToList();

            // Requests come in group order, system group first, so requests[1] below is the data
            // group.
            Assert.Equal(new[] { SystemGroup, DataGroup }, requests.Select(r => r.ProtectionGroupId));
            Assert.All(requests, r => Assert.Equal(agentId, r.AgentId));
            Assert.All(requests, r => Assert.Equal(2, r.Priority));
            Assert.Equal(new[] { "D:", "E:" }, requests[1].VolumeNames.Select(v => v.DisplayName));
        }

        [Fact]
        public void MachineWithoutTransferSettingsGetsTheDefaultPriority()
        {
            // A null transfer configuration leaves the factory with no machine priority to copy.
            var request = new TransferRequestsFactory().Create(Agent(Guid.NewGuid(), null), DataGroup);

            Assert.Equal(TransferQueueEntry.DefaultPriority, request.Priority);
            Assert.Equal(DataGroup, request.ProtectionGroupId);
        }

        [Fact]
        public void UnknownProtectionGroupIsRefused()
        {
            Assert.Throws<InvalidOperationException>(() => new TransferRequestsFactory().Create(Agent(Guid.NewGuid(), new AgentTransferConfiguration()), Guid.NewGuid()));
        }
    }
}
