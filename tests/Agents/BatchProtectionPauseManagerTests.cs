/*
 * Tests batch pausing of protection, using a real validation helper over an in-memory storage of
 * machines. Each machine is an interface fake whose protection configurator appends every call to
 * a shared list. The tests read that list to see which calls arrived and with which arguments. One
 * test pauses a known and an unknown id for two hours. The other expects a period pause with no
 * interval to throw before any configurator is called.
 */
using System;
using System.Collections.Generic;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.Agents;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    public class BatchProtectionPauseManagerTests
    {
        private readonly AgentsStorage _agents = new AgentsStorage();
        /// <summary>
        /// Each record starts with the method name at index 0, followed by the call's arguments in
        /// order.
        /// </summary>
        private readonly List<object[]> _protectionCalls = new List<object[]>();

        [Fact]
        public void PausingForAPeriodPausesEveryKnownMachineAndReportsThoseNotPausedBefore()
        {
            var agentId = Guid.NewGuid();
            _agents.Add(CreateAgent(agentId, false));
            // The validation helper gets the storage and null for its other three dependencies.
            var manager = new BatchProtectionPauseManager(new AgentsValidationHelper(_agents, null, null, null), _agents);
            AgentsEventArgs reported = null;
            // Keeps the last arguments raised by the paused event.
            manager.AgentsProtectionPaused += (sender, args) => reported = args;

            // The second id is unknown to the storage, so only the known machine can be paused.
            manager.BatchAgentsProtectionPaused(new BatchAgentsProtectionChangedRequest
            {
                AgentIds = new List<string> { agentId.ToString(), Guid.NewGuid().ToString() },
                PauseType = ProtectionPauseType.ForPeriod,
                PauseInterval = TimeSpan.FromHours(2)
            });

            // Index 1 is the pause type and index 3 the interval; index 2 isn't checked.
            var call = Assert.Single(_protectionCalls.FindAll(x => (string)x[0] == "PauseProtection"));
            Assert.Equal(ProtectionPauseType.ForPeriod, call[1]);
            Assert.Equal(TimeSpan.FromHours(2), call[3]);
            // The machine was created with isPaused false, so it is reported as newly paused.
            Assert.Equal(agentId, Assert.Single(reported.Agents).Id);
        }

        [Fact]
        public void PausingForAPeriodWithoutIntervalIsRejectedBeforeAnyMachineIsTouched()
        {
            var agentId = Guid.NewGuid();
            _agents.Add(CreateAgent(agentId, false));
            var manager = new BatchProtectionPauseManager(new AgentsValidationHelper(_agents, null, null, null), _agents);

            Assert.Throws<ArgumentException>(() => manager.BatchAgentsProtectionPaused(new BatchAgentsProtectionChangedRequest
            {
                AgentIds = new List<string> { agentId.ToString() },
                PauseType = ProtectionPauseType.ForPeriod
            }));
            // Validation rejected the request before any configurator call was recorded.
            Assert.Empty(_protectionCalls);
        }

        private IAgent CreateAgent(Guid id, bool isPaused)
        {
            // The IsPaused getter returns the given flag, and every call is appended to
            // _protectionCalls.
            var protection = InterfaceFake.Create<IAgentProtectionConfigurator>(new Dictionary<string, object> { { "get_IsPaused", isPaused } }, _protectionCalls);
            var configuration = InterfaceFake.Create<IAgentConfigurationController>(new Dictionary<string, object> { { "get_OfProtection", protection } });
            return InterfaceFake.Create<IProtectedAgent>(new Dictionary<string, object>
            {
                { "get_Id", id },
                { "get_AgentType", AgentType.ProtectedAgent },
                { "get_Configuration", configuration }
            });
        }
    }
}
