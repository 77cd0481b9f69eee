/*
 * Builds a rollup plan for one agent. Cells are sorted by lower bound, and each cell's byte count
 * is calculated once, up front, and summed into a total. Cell plans are created lazily on each
 * enumeration, with their precomputed byte count attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Rollup;

namespace Replay.Core.Implementation.Rollup
{
    public class AgentRollupPlan
    {
        private readonly Func<GranularityCell, CellRollupPlan> _cellPlanCreator;
        private readonly Dictionary<GranularityCell, ulong> _totalBytesToShowByCell = new Dictionary<GranularityCell, ulong>();
        private readonly IEnumerable<GranularityCell> _cells;

        public AgentRollupPlan(IEnumerable<GranularityCell> cells, AgentInfoSummary agentInfoSummary,
            Func<GranularityCell, CellRollupPlan> cellPlanCreator, Func<GranularityCell, AgentInfoSummary, ulong> cellTotalBytesToShowCalculator)
        {
            _cellPlanCreator = cellPlanCreator;
            // ToArray fixes the sorted order and enumerates the input only once.
            _cells = cells.OrderBy(c => c.LowerBound).ToArray();

            // Cells that compare equal make ToDictionary throw.
            _totalBytesToShowByCell = _cells.ToDictionary(cell => cell, cell => cellTotalBytesToShowCalculator(cell, agentInfoSummary));
            // Adds the per-cell counts; for example, cells of 10 and 30 bytes give 40.
            TotalBytesToShow = _totalBytesToShowByCell.Values.Aggregate(0UL, (prev, next) => prev + next);
            AgentInfoSummary = agentInfoSummary;
        }

        public IEnumerable<CellRollupPlan> CellPlans
        {
            get
            {
                foreach (var cell in _cells)
                {
                    // The creator runs again on every enumeration, so each pass yields new plan
                    // objects.
                    var plan = _cellPlanCreator(cell);
                    plan.TotalBytesToShow = _totalBytesToShowByCell[cell];
                    yield return plan;
                }
            }
        }

        public AgentInfoSummary AgentInfoSummary { get; private set; }
        public ulong TotalBytesToShow { get; private set; }
    }
}
