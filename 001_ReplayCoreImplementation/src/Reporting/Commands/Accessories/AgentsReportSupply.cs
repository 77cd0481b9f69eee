/*
 * Holds what AgentsReportsHelper composes for a report: agent ids, agent and group display names,
 * a machine-independent flag, and whether a database request is needed, which defaults to true.
 */
using System;
using System.Collections.Generic;

namespace Replay.Core.Implementation.Reporting.Commands.Accessories
{
    public class AgentsReportSupply
    {
        public AgentsReportSupply()
        {
            IsRequestToMongoDbNeeded = true;
        }

        public IEnumerable<Guid> AllAgentIds { get; set; }

        public IEnumerable<string> AllAgentsNames { get; set; }

        public IEnumerable<string> AgentsGroupsNames { get; set; }

        public bool? ContainsMachineIndependent { get; set; }

        public bool IsRequestToMongoDbNeeded { get; set; }
    }
}
