namespace Replay.Core.Contracts.Rollup
{
    using System;

    /// <summary>
    /// Estimates the work of the rollup of a granularity cell.
    /// </summary>
    public interface IRollupCellCalculator
    {
        /// <summary>
        /// Gets the number of bytes the plan processes: the data of the chains it merges.
        /// </summary>
        ulong GetTotalBytesToDo(CellRollupPlan plan);

        /// <summary>
        /// Gets the number of bytes to show as the work of the cell: the data of the agent's volume images within it.
        /// </summary>
        ulong GetTotalBytesToShow(GranularityCell cell, Guid agentId);
    }
}
