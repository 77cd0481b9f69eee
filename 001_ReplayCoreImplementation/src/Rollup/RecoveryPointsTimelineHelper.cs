namespace Replay.Core.Implementation.Rollup
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Replay.Core.Contracts.Rollup;

    public class RecoveryPointsTimelineHelper : IRecoveryPointsTimelineHelper
    {
        /// <summary>
        /// Splits recovery points timeline to 6 continuous intervals using following algorithm:
        /// 
        /// Given:
        /// t1 - timestamp of the newest (latest) recovery point
        /// RetentionPolicy { Duration period1, Duration period2, Duration period3, Duration period4, Duration period5}
        ///
        /// Compute:
        /// t0 = t1.StartOfDay
        /// t2 = t0 - period1.ToTimeSpan()
        /// t3 = t2 - period2.ToTimeSpan()
        /// t4 = t3 - period3.ToTimeSpan()
        /// t5 = t4 - period4.ToTimeSpan()
        /// t6 = t5 - period5.ToTimeSpan()
        /// 
        /// Result:
        /// An ordered set of timeline intervals from t1-th to t6-th
        /// </summary>
        public IList<GranularityInterval> GetGranularityIntervals(DateTime newestRecoveryPointTimestamp, RetentionPolicy retentionPolicy)
        {
            var granularityIntervals = new List<GranularityInterval>();

            if (retentionPolicy.KeepAll == null)
            {
                throw new ArgumentException(RollupLocalization.RetentionPolicyKeepAllPeriodCannotBeNull, "retentionPolicy");
            }

            var timestamps = new Dictionary<string, RetentionDuration>
            {
                { "KeepAll", retentionPolicy.KeepAll },
                { "KeepOnePerHour", retentionPolicy.KeepOnePerHour },
                { "KeepOnePerDay", retentionPolicy.KeepOnePerDay },
                { "KeepOnePerWeek", retentionPolicy.KeepOnePerWeek },
                { "KeepOnePerMonth", retentionPolicy.KeepOnePerMonth },
                { "KeepOnePerYear", retentionPolicy.KeepOnePerYear }
            };


            GranularityCellDurationUnit granularityCellDurationUnit = default(GranularityCellDurationUnit);
            // Normalizes to start of day
            DateTime startTime = newestRecoveryPointTimestamp.ToLocalTime().Date.ToUniversalTime();
            // Intervals are built newest to oldest; each one ends where the previous one started,
            // so they stay continuous.
            foreach (var t in timestamps)
            {
                if (t.Value != null && t.Value.Enabled)
                {
                    var newStartTime = t.Value.GetStartTime(startTime);                    

                    var newGranularityInterval = new GranularityInterval
                    {
                        StartTime = newStartTime,
                        Duration = startTime - newStartTime,
                        CellDuration = new GranularityCellDuration { Quantity = 1, Unit = granularityCellDurationUnit },
                        RetentionSegment = t.Key
                    };

                    granularityIntervals.Add(newGranularityInterval);
                    startTime = newGranularityInterval.StartTime;
                }
                // The unit advances for every entry, including null or disabled ones, so each
                // interval's cell unit follows its entry's place in this list rather than the
                // count of enabled entries.
                granularityCellDurationUnit++;
            }

            return granularityIntervals;
        }

        /// <summary>
        /// Computes cells for uncut recovery points timeline (to supply it for RollupTimelineCutter).
        /// The first interval (KeepAll) is skipped; every other interval is cut into full cells of its
        /// cell duration starting from its end, plus a remainder cell, and a final cell covers
        /// everything older than the last cell.
        /// </summary>
        public IList<GranularityCell> GetGranularityCellsForRollup(DateTime newestRecoveryPointTimestamp, DateTime oldestRecoveryPointTimestamp, RetentionPolicy retentionPolicy)
        {
            var cells = new List<GranularityCell>();

            IList<GranularityInterval> granularityIntervals = this.GetGranularityIntervals(newestRecoveryPointTimestamp, retentionPolicy);

            // When no period is enabled, no cells are returned.
            if(granularityIntervals.Count == 0)
            {
                return cells;
            }

            // only the KeepAll interval
            if (granularityIntervals.Count == 1 && granularityIntervals[0].RetentionSegment == "KeepAll")
            {
                // With only KeepAll, everything before its start is deleted.
                var deleteCell = new GranularityCell()
                {
                    UpperBound = granularityIntervals[0].StartTime.AddMilliseconds(-1),
                    LowerBound = DateTime.MinValue
                };

                cells.Add(deleteCell);
                granularityIntervals.RemoveAt(0);

                return cells;
            }

            // remove first interval corresponding to KeepAll
            if (granularityIntervals[0].RetentionSegment == "KeepAll")
            {
                granularityIntervals.RemoveAt(0);
            }

            foreach (var gi in granularityIntervals)
            {
                // Intervals only get older, so once one ends before the oldest recovery point, no
                // later one can hold any points.
                if (gi.StartTime + gi.Duration < oldestRecoveryPointTimestamp)
                {
                    break;
                }

                DateTime cellLowerBound = gi.StartTime.Add(gi.Duration);
                TimeSpan period = gi.CellDuration.ToTimeSpan();
                // A zero cell duration would divide by zero below, so such an interval yields no
                // cells.
                if(period.TotalMilliseconds == 0)
                {
                    continue;
                }

                // full cells only
                int nCells = (int)(gi.Duration.TotalMilliseconds / period.TotalMilliseconds);

                // Only full cells are counted. For example, a 10-hour interval with 3-hour cells
                // gives 3 cells, and the 1 hour left goes to the remainder cell below.
                for (int i = 0; i < nCells; i++)
                {
                    // Each cell ends 1 ms before the lower bound of the newer cell, so cells never
                    // overlap.
                    GranularityCell cell = new GranularityCell
                    {
                        UpperBound = cellLowerBound.AddMilliseconds(-1),
                        LowerBound = cellLowerBound.Add(period.Negate())
                    };

                    // This cell lies wholly before the oldest point, and older cells would too.
                    if (cell.UpperBound < oldestRecoveryPointTimestamp)
                    {
                        break;
                    }

                    cells.Add(cell);

                    cellLowerBound = cell.LowerBound;
                }

                // The remainder cell is added only when more than 1 ms of the interval is left
                // uncovered.
                if ((cellLowerBound - gi.StartTime).TotalMilliseconds > 1)
                {
                    GranularityCell lastCell = new GranularityCell
                    {
                        UpperBound = cellLowerBound.AddMilliseconds(-1),
                        LowerBound = gi.StartTime
                    };

                    cells.Add(lastCell);
                }                
            }

            // Everything older than the last cell falls into an open-ended delete cell. With no
            // cells, no delete cell is added.
            GranularityCell c = cells.LastOrDefault();
            if(c != null)
            {
                GranularityCell deleteCell = new GranularityCell()
                {
                    UpperBound = c.LowerBound.AddMilliseconds(-1),
                    LowerBound = DateTime.MinValue
                };

                cells.Add(deleteCell);
            }

            return cells;
        }
    }
}
