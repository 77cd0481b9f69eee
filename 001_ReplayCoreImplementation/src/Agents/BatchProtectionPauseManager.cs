/*
 * Pauses or resumes protection for a batch of agents given as id strings and raises an event
 * listing the agents whose paused state actually changed. Both paths expand the ids through
 * SelectExistingAgents, which drops unknown ids and adds the virtual machine children of ESX host
 * and Hyper-V cluster agents, then call PauseProtection or ResumeProtection on each agent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Transfer;

namespace Replay.Core.Implementation.Agents
{
    public class BatchProtectionPauseManager : IBatchProtectionPauseManager
    {
        private readonly IAgentsValidationHelperInternal _agentsValidationHelper;

        private readonly IAgentsProvider _agentsProvider;

        public BatchProtectionPauseManager(IAgentsValidationHelperInternal agentsValidationHelper, IAgentsProvider agentsProvider)
        {
            _agentsValidationHelper = agentsValidationHelper;
            _agentsProvider = agentsProvider;
        }

        public event EventHandler<AgentsEventArgs> AgentsProtectionPaused;

        public event EventHandler<AgentsEventArgs> AgentsProtectionResumed;

        public void BatchAgentsProtectionPaused(BatchAgentsProtectionChangedRequest request)
        {
            _agentsValidationHelper.ValidateBatchAgentsProtectionChangedRequest(request);

            var agentsWereNotPaused = new List<IAgent>();
            // Taken once so every agent in the batch gets the same pause start time.
            var pauseStartTime = DateTime.UtcNow;
            foreach (var agent in SelectExistingAgents(request.AgentIds))
            {
                // Agents already paused still get PauseProtection with the new settings but are
                // left out of the event, which lists only newly paused agents.
                if (!agent.Configuration.OfProtection.IsPaused)
                {
                    agentsWereNotPaused.Add(agent);
                }
                agent.Configuration.OfProtection.PauseProtection(request.PauseType, pauseStartTime, request.PauseInterval);
            }

            On(AgentsProtectionPaused, agentsWereNotPaused);
        }

        /// <summary>
        /// No validation step runs before resuming; Guid.Parse throws FormatException on an id
        /// string that is not a GUID.
        /// </summary>
        public void BatchAgentsProtectionResumed(AgentIdsStringCollection agentIds)
        {
            var agentsWerePaused = new List<IAgent>();

            foreach (var agent in SelectExistingAgents(agentIds))
            {
                if (agent.Configuration.OfProtection.IsPaused)
                {
                    agentsWerePaused.Add(agent);
                }
                agent.Configuration.OfProtection.ResumeProtection();
            }

            On(AgentsProtectionResumed, agentsWerePaused);
        }

        private IEnumerable<IAgent> SelectExistingAgents(IEnumerable<string> agentsIds)
        {
            // Ids not in AllKnownAgents are skipped silently rather than reported.
            var targetAgents = agentsIds.Select(Guid.Parse).Where(_agentsProvider.AllKnownAgents.ContainsKey).Select(x => _agentsProvider.AllKnownAgents[x]).ToList();

            var resultAgents = new List<IAgent>();

            foreach (var agent in targetAgents)
            {
                resultAgents.AddRange(SelectChildAgents(agent));
            }

            targetAgents.AddRange(resultAgents);

            // Distinct drops a child that was also named directly in the request, so it is paused
            // or resumed and reported once.
            var result = targetAgents.Distinct();

            return result;
        }

        private IEnumerable<IAgent> SelectChildAgents(IAgent agent)
        {
            if (agent.AgentType == AgentType.EsxHostAgent)
            {
                return _agentsProvider.EsxVirtualMachineAgents.Values.Where(child => child.ParentAgentId == agent.Id);
            }

            // Only these two cluster types pull in Hyper-V virtual machine children; other agent
            // types contribute none.
            if (agent.AgentType == AgentType.ClusterAgent2019 || agent.AgentType == AgentType.HyperVCluster2012R2)
            {
                return _agentsProvider.HyperVVirtualMachineAgents.Values.Where(child => child.ParentAgentId == agent.Id);
            }

            return Enumerable.Empty<IAgent>();
        }

        private void On(EventHandler<AgentsEventArgs> handler, IEnumerable<IAgent> agents)
        {
            // The local copy is checked and then invoked so a subscriber removed in between does
            // not cause a null call; an empty agent list raises no event.
            var handlers = handler;
            if (handlers != null && agents.Any())
            {
                handlers(this, new AgentsEventArgs(agents));
            }
        }
    }
}
