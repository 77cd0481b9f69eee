/*
 * Runs the ad hoc delete job over a one-week range, with recovery points and rollup parts that
 * answer by member name. The planner records every cell it is asked to plan, and the executor
 * records every plan it carries out. A point inside the range yields one plan for the whole range
 * and one execution. Missing points, points from an outstanding seed drive, and an orphaned image
 * in a chain to merge are each refused with their own message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.GlobalSync;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints.DeleteJobs;
using Replay.Core.Implementation.Rollup;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    /// <summary>
    /// Deleting the recovery points of an agent made within a range of time.
    /// </summary>
    public class AdHocDeleteRecoveryPointsJobTests
    {
        private readonly Guid _agentId = Guid.NewGuid();
        private readonly DateTime _start = new DateTime(2026, 5, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly List<IRecoveryPoint> _points = new List<IRecoveryPoint>();
        private readonly List<IRecoveryPoint> _seedDrivePoints = new List<IRecoveryPoint>();
        /// <summary>
        /// Each plan the executor was given, in order.
        /// </summary>
        private readonly List<CellRollupPlan> _executed = new List<CellRollupPlan>();
        /// <summary>
        /// The granularity cell passed to each planning call.
        /// </summary>
        private readonly List<GranularityCell> _plannedCells = new List<GranularityCell>();
        /// <summary>
        /// The image the planner puts into the plan's chain; a test can replace it before CreateJob
        /// to change what the plan contains.
        /// </summary>
        private IVolumeImage _mergedImage = new Fake<IVolumeImage>().Object;

        /// <summary>
        /// Exposes the job's two steps, Initialize and then DoDeleteJob, so a test can run them
        /// directly in that order.
        /// </summary>
        private sealed class Job : AdHocDeleteRecoveryPointsJob
        {
            public Job(AdHocDeleteRecoveryPointsRequest request)
                : base(request)
            {
                RateCalculatorFactory = new RateCalculatorFactory();
            }

            public void Delete()
            {
                Initialize();
                DoDeleteJob();
            }
        }

        private void AddPoint(int day)
        {
            // A point created the given number of days after the range start; with a seven-day
            // range, day 3 falls inside and day 8 falls outside.
            _points.Add(new Fake<IRecoveryPoint>().Returns("get_UtcCreateTimestamp", _start.AddDays(day)).Object);
        }

        private Job CreateJob()
        {
            var request = new AdHocDeleteRecoveryPointsRequest { StartTime = _start, EndTime = _start.AddDays(7) };
            request.AgentIds.Add(_agentId);
            // Points are keyed "rp0", "rp1" and so on, in the order they were added.
            var points = _points.Select((x, i) => new KeyValuePair<string, IRecoveryPoint>("rp" + i, x)).ToDictionary(x => x.Key, x => x.Value);
            // The planner records the cell (second argument) and returns an ad hoc delete plan
            // whose first chain collection holds the current image, so replacing that image
            // decides what the job finds when it inspects the plan.
            var planner = new Fake<ICellRollupPlanner>().On("CreatePlan", args =>
            {
                _plannedCells.Add((GranularityCell)args[1]);
                return new CellRollupPlan((AgentInfoSummary)args[0], (GranularityCell)args[1], new IVolumeImage[0],
                    new[] { new VolumeImagesChainCollection { _mergedImage } }, new VolumeImagesChainCollection[0], RollupOperation.AdHocDelete);
            });
            // The executor only records the plan it receives.
            var executor = new Fake<ICellRollupExecutor>().On("DoCellRollup", args => { _executed.Add((CellRollupPlan)args[0]); return null; });

            // The job's services are set through its properties; members without a configured
            // answer return their defaults.
            return new Job(request)
            {
                RecoveryPointsProvider = new Fake<IRecoveryPointsProvider>().Returns("QueryRecoveryPoints", points.ToRecoveryPointsDictionary()).Object,
                AgentsRecoveryPointsProvider = new Fake<IAgentsRecoveryPointsProvider>().Object,
                AgentsProvider = new Fake<IAgentsProvider>().Returns("get_AllAgents", new AgentsDictionary<IAgent>()).Object,
                RepositoriesProvider = new Fake<IRepositoriesProvider>().Object,
                RollupHelper = new Fake<IRollupHelper>()
                    .Returns("GetSeedDriveRecoveryPoints", _seedDrivePoints)
                    .Returns("GetAllVolumeImages", new IVolumeImage[0]).Object,
                UsedVolumeImageIdsRegistry = new Fake<IUsedVolumeImageIdsRegistry>()
                    .Returns("RegisterOrWait", new Fake<IUsedVolumeImageIdsDisposer>().Object).Object,
                RollupFactory = new Fake<IRollupFactory>()
                    .Returns("CreatePlanner", planner.Object)
                    .Returns("CreateExecutor", executor.Object)
                    .Returns("CreateCalculator", new Fake<IRollupCellCalculator>().Object).Object,
            };
        }

        [Fact]
        public void TheRangeIsPlannedAsAnAdHocDeleteAndCarriedOut()
        {
            AddPoint(3);
            var job = CreateJob();

            job.Delete();

            // Exactly one cell is planned, and it covers the request's own start and end times,
            // not the point's time.
            var cell = Assert.Single(_plannedCells);
            Assert.Equal(_start, cell.LowerBound);
            Assert.Equal(_start.AddDays(7), cell.UpperBound);
            Assert.Single(_executed);
        }

        [Fact]
        public void ARangeWithoutRecoveryPointsIsRefused()
        {
            // Day 8 lies after the seven-day end, so the range holds no points.
            AddPoint(8);
            var job = CreateJob();

            var error = Assert.Throws<InvalidOperationException>(() => job.Delete());
            Assert.Equal(RecoveryPointsLocalization.NothingToDeleteException, error.Message);
            Assert.Empty(_executed);
        }

        [Fact]
        public void ARangeHoldingRecoveryPointsOfAnOutstandingSeedDriveIsRefused()
        {
            AddPoint(3);
            // The only point in the range is also reported as coming from a seed drive.
            _seedDrivePoints.Add(_points[0]);
            var job = CreateJob();

            var error = Assert.Throws<InvalidOperationException>(() => job.Delete());
            Assert.Equal(RecoveryPointsLocalization.RangeContainsRecoveryPointsFromSeedDriveException, error.Message);
            // The seed drive refusal comes before any planning.
            Assert.Empty(_plannedCells);
        }

        [Fact]
        public void AnOrphanedImageInAChainToMergeStopsTheDelete()
        {
            AddPoint(3);
            // The planned chain now holds an orphaned image; the delete must stop after planning
            // but before anything is executed.
            _mergedImage = new Fake<IVolumeImage>().Returns("get_IsOrphaned", true).Object;
            var job = CreateJob();

            var error = Assert.Throws<InvalidOperationException>(() => job.Delete());
            Assert.Equal(RecoveryPointsLocalization.RangeContainsOrphanedRecoveryPointsException, error.Message);
            Assert.Empty(_executed);
        }
    }
}
