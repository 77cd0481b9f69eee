namespace Replay.Core.Contracts.Rollup
{
    using System;
    using System.Collections.Generic;
    using Replay.Core.Contracts.Agents;

    /// <summary>
    /// Works out what a rollup does in one granularity cell.
    /// </summary>
    public interface ICellRollupPlanner
    {
        CellRollupPlan CreatePlan(AgentInfoSummary agentInfoSummary, GranularityCell cell, RollupOperation operation, IEnumerable<string> imageIdsToDelete = null);
    }
}
