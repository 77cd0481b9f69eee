namespace Replay.Core.Contracts.Rollup
{
    using System;
    using System.Threading;

    /// <summary>
    /// Carries out the rollup plan of one granularity cell.
    /// </summary>
    public interface ICellRollupExecutor
    {
        /// <summary>
        /// Merges and deletes the chains of the plan; <paramref name="progressCallback"/> gets the bytes done and the phase.
        /// </summary>
        void DoCellRollup(CellRollupPlan plan, CancellationToken cancellationToken, Action<ulong, string> progressCallback);
    }
}
