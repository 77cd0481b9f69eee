namespace Replay.Core.Contracts.Rollup
{
    using System;

    /// <summary>
    /// Creates the parts of a rollup.
    /// </summary>
    public interface IRollupFactory
    {
        ICellRollupPlanner CreatePlanner();

        ICellRollupExecutor CreateExecutor();

        IRollupCellCalculator CreateCalculator();
    }
}
