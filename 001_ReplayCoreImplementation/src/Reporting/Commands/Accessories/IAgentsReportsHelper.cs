/*
 * Declares a helper that composes agents report parameters from group ids plus separately listed
 * additional agent ids.
 */
using System;
using System.Collections.Generic;

namespace Replay.Core.Implementation.Reporting.Commands.Accessories
{
    public interface IAgentsReportsHelper
    {
        AgentsReportSupply ComposeReportParameters(
            ICollection<Guid> groupIds,
            ICollection<Guid> additionalAgentIds);
    }
}
