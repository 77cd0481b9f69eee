/*
 * Turns a report's selected group ids and extra agent ids into one AgentsReportSupply. It looks
 * the groups up in the groups storage, merges their agents with the extra ids, and derives display
 * names for agents and groups. Report commands call it from their Initialize step and read the
 * result later, when building the data request and the printed description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.Agents.Groups;
using Replay.Core.Contracts.Reporting;
using Replay.Core.Implementation.Agents;

namespace Replay.Core.Implementation.Reporting.Commands.Accessories
{
    /// <summary>
    /// Helps with composing parameters for reports for group of agents.
    /// </summary>
    public class AgentsReportsHelper : IAgentsReportsHelper
    {
        private readonly IAgentsGroupsService _agentsGroupsService;
        private readonly IAgentNameSelector _agentNameSelector;

        public AgentsReportsHelper(IAgentsGroupsService agentsGroupsService, IAgentNameSelector agentNameSelector)
        {
            _agentsGroupsService = agentsGroupsService;
            _agentNameSelector = agentNameSelector;
        }

        public AgentsReportSupply ComposeReportParameters(
            ICollection<Guid> groupIds,
            ICollection<Guid> additionalAgentIds)
        {
            // Null inputs are replaced by empty lists so the checks below work on real
            // collections.
            additionalAgentIds = additionalAgentIds ?? new List<Guid>();
            groupIds = groupIds ?? new List<Guid>();

            // With nothing selected, empty sequences are returned. IsRequestToMongoDbNeeded keeps
            // its default of true, and ContainsMachineIndependent stays null.
            if (!groupIds.Any() && !additionalAgentIds.Any())
            {
                return new AgentsReportSupply
                {
                    AllAgentIds = new List<Guid>(),
                    AgentsGroupsNames = Enumerable.Empty<string>(),
                    AllAgentsNames = Enumerable.Empty<string>()
                };
            }

            var composedReportSupply = new AgentsReportSupply
            {
                ContainsMachineIndependent = additionalAgentIds.Contains(Guid.Empty),
            };

            if (groupIds.Any())
            {
                List<IAgentsGroup> currentGroups = (from x in _agentsGroupsService.GroupsStorage.Groups.Values
                                                    where groupIds.Contains(x.Id)
                                                    select x).ToList(); // ToList for resharper - compiler would compute it 3 times otherwise.
                IEnumerable<Guid> agentIdsFromGroups = currentGroups.SelectMany(x => x.AgentIds);

                // Union removes duplicates. For example, groups with agents {A,B} and {B,C} plus
                // extra ids {C, Guid.Empty} give {A,B,C,Guid.Empty}. Group ids not found in
                // storage add nothing, so if no ids remain the request flag is cleared.
                composedReportSupply.AllAgentIds = agentIdsFromGroups.Union(additionalAgentIds).ToList();
                if (!composedReportSupply.AllAgentIds.Any())
                {
                    composedReportSupply.IsRequestToMongoDbNeeded = false;
                }

                composedReportSupply.AgentsGroupsNames = currentGroups.Select(x => x.Name);
            }
            else
            {
                // Without groups, the caller's collection is used as it is, so any duplicates in
                // it are kept in AllAgentIds.
                composedReportSupply.AllAgentIds = additionalAgentIds;
                composedReportSupply.AgentsGroupsNames = Enumerable.Empty<string>();
            }

            // Guid.Empty is dropped from the names, and Except also removes duplicates. The query
            // is deferred, so the name selector runs each time AllAgentsNames is enumerated.
            composedReportSupply.AllAgentsNames = composedReportSupply.AllAgentIds.Except(new[] { Guid.Empty }).Select(_agentNameSelector.SelectAgentDisplayName);

            return composedReportSupply;
        }
    }
}
