/*
 * Checks how the timeline helper turns a retention policy into intervals going back in time and
 * into cells for a rollup, all counted from a fixed newest time. Days builds an enabled duration
 * of whole days. A policy must set KeepAll, and each further setting adds an older interval that
 * ends where the newer one begins. The rollup cells end with one cell reaching back to
 * DateTime.MinValue.
 */
using System;
using System.Linq;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Implementation.Rollup;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    public class RecoveryPointsTimelineHelperTests
    {
        private static readonly DateTime Newest = new DateTime(2020, 6, 15, 13, 30, 0, DateTimeKind.Utc);

        private static RetentionDuration Days(int days)
        {
            return new RetentionDuration { Enabled = true, Quantity = days, Unit = RetentionUnit.Days };
        }

        [Fact]
        public void PolicyWithoutKeepAllIsRejected()
        {
            var helper = new RecoveryPointsTimelineHelper();

            // An empty policy has no KeepAll and is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => helper.GetGranularityIntervals(Newest, new RetentionPolicy()));
        }

        [Fact]
        public void IntervalsFollowEachOtherBackInTime()
        {
            var helper = new RecoveryPointsTimelineHelper();
            var policy = new RetentionPolicy { KeepAll = Days(2), KeepOnePerDay = Days(3) };

            var intervals = helper.GetGranularityIntervals(Newest, policy);

            // Two settings give two intervals, with the KeepAll interval first.
            Assert.Equal(2, intervals.Count);
            Assert.Equal("KeepAll", intervals[0].RetentionSegment);
            Assert.Equal(TimeSpan.FromDays(2), intervals[0].Duration);
            // The older interval ends where the newer one starts.
            Assert.Equal(intervals[0].StartTime, intervals[1].StartTime + intervals[1].Duration);
            // The KeepOnePerDay interval is cut into one-day cells.
            Assert.Equal(GranularityCellDurationUnit.Day, intervals[1].CellDuration.Unit);
        }

        [Fact]
        public void OnlyKeepAllDeletesEverythingBeforeItsStart()
        {
            var helper = new RecoveryPointsTimelineHelper();
            var policy = new RetentionPolicy { KeepAll = Days(2) };

            var cells = helper.GetGranularityCellsForRollup(Newest, Newest.AddDays(-30), policy);

            // With only KeepAll, a single cell covers everything older than it.
            var cell = Assert.Single(cells);
            Assert.Equal(DateTime.MinValue, cell.LowerBound);
            var keepAllStart = helper.GetGranularityIntervals(Newest, policy).Single().StartTime;
            // The cell ends one millisecond before KeepAll's start, so bounds are inclusive at
            // millisecond steps.
            Assert.Equal(keepAllStart.AddMilliseconds(-1), cell.UpperBound);
        }

        [Fact]
        public void DailyCellsDoNotOverlapAndEndWithAnOpenDeleteCell()
        {
            var helper = new RecoveryPointsTimelineHelper();
            var policy = new RetentionPolicy { KeepAll = Days(1), KeepOnePerDay = Days(3) };

            var cells = helper.GetGranularityCellsForRollup(Newest, Newest.AddDays(-30), policy);

            // Three daily cells for three days of KeepOnePerDay plus the final open cell make 4.
            Assert.Equal(4, cells.Count);
            for (var i = 1; i < cells.Count; i++)
            {
                // Cells run from newest to oldest. Each cell's upper bound is one millisecond
                // below the lower bound of the newer cell before it, so the cells neither overlap
                // nor leave gaps.
                Assert.Equal(cells[i - 1].LowerBound.AddMilliseconds(-1), cells[i].UpperBound);
            }

            Assert.Equal(DateTime.MinValue, cells.Last().LowerBound);
        }
    }
}
