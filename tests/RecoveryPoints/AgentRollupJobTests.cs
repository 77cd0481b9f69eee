/*
 * Runs one machine's rollup job over three day-long granularity cells, with a planner and an
 * executor that record what they are given. The test calls the job's non-public action directly
 * after Initialize. Cells are executed oldest first, and only the oldest cell also merges
 * VHD-based images. A repository that is not active stops the job before any planning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Implementation;
using Replay.Core.Implementation.GlobalSync;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Rollup;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    /// <summary>
    /// The rollup of one machine: a plan for each granularity cell of its retention policy, carried out oldest first.
    /// </summary>
    public class AgentRollupJobTests
    {
        private readonly DateTime _now = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// The operation passed to each planning call.
        /// </summary>
        private readonly List<RollupOperation> _planned = new List<RollupOperation>();
        private readonly List<CellRollupPlan> _executed = new List<CellRollupPlan>();
        private readonly List<GranularityCell> _cells = new List<GranularityCell>();

        private AgentRollupJob CreateJob(RepositoryStatus repositoryStatus)
        {
            // Cell i covers the day ending i days before now, so the list runs from newest to
            // oldest.
            for (var i = 0; i < 3; i++)
            {
                _cells.Add(new GranularityCell { UpperBound = _now.AddDays(-i), LowerBound = _now.AddDays(-i - 1) });
            }

            // The repository's status is the only input that differs between the tests.
            var repository = new Fake<IRepository>().Returns("get_Status", repositoryStatus);
            var agent = new Fake<IAgent>()
                .Returns("get_DisplayName", "machine")
                .Returns("get_Repository", repository.Object)
                .Returns("GetInfoSummary", new AgentInfoSummary { Id = Guid.NewGuid(), DisplayName = "machine" });
            // The machine's single recovery point is one hour old and has no volume images.
            var point = new Fake<IRecoveryPoint>().Returns("get_UtcCreateTimestamp", _now.AddHours(-1)).Returns("get_VolumeImages", new IVolumeImage[0]);
            var points = new Dictionary<string, IRecoveryPoint> { { "rp", point.Object } }.ToRecoveryPointsDictionary();
            // The planner records the operation (third argument) and copies it into the plan, so
            // executed plans show what was planned.
            var planner = new Fake<ICellRollupPlanner>().On("CreatePlan", args =>
            {
                _planned.Add((RollupOperation)args[2]);
                return new CellRollupPlan((AgentInfoSummary)args[0], (GranularityCell)args[1], new IVolumeImage[0],
                    new VolumeImagesChainCollection[0], new VolumeImagesChainCollection[0], (RollupOperation)args[2]);
            });
            var executor = new Fake<ICellRollupExecutor>().On("DoCellRollup", args => { _executed.Add((CellRollupPlan)args[0]); return null; });

            var job = new AgentRollupJob(new AgentRollupJobRequest
            {
                Agent = agent.Object,
                ParentBackgroundJob = new Fake<IParentBackgroundJob>().Returns("get_CancellationToken", System.Threading.CancellationToken.None).Object,
            })
            {
                RollupFactory = new Fake<IRollupFactory>()
                    .Returns("CreatePlanner", planner.Object)
                    .Returns("CreateExecutor", executor.Object)
                    .Returns("CreateCalculator", new Fake<IRollupCellCalculator>().Object).Object,
                RecoveryPointsProvider = new Fake<IRecoveryPointsProvider>()
                    .Returns("AgentHasRecoveryPoints", true)
                    .Returns("QueryRecoveryPoints", points).Object,
                SeedDriveService = new Fake<ISeedDriveService>().Object,
                RecoveryPointsTimelineHelper = new Fake<IRecoveryPointsTimelineHelper>().Returns("GetGranularityCellsForRollup", _cells).Object,
                RollupLogger = new Fake<IRollupLogger>().Object,
                UsedVolumeImageIdsRegistry = new Fake<IUsedVolumeImageIdsRegistry>()
                    .Returns("RegisterOrWait", new Fake<IUsedVolumeImageIdsDisposer>().Object).Object,
                RateCalculatorFactory = new Replay.Common.Implementation.Utilities.RateCalculation.RateCalculatorFactory(),
            };
            // Initialize runs before the action is invoked.
            job.Initialize();
            return job;
        }

        private static void Run(AgentRollupJob job)
        {
            // The job's work is taken from a non-public property as a delegate and called
            // synchronously on the test thread.
            var action = (Action)typeof(AgentRollupJob)
                .GetProperty("JobActionInternal", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(job);
            action();
        }

        [Fact]
        public void EveryCellIsRolledUpOldestFirstAndOnlyTheOldestAlsoMergesVhdBasedImages()
        {
            var job = CreateJob(RepositoryStatus.Active);

            Run(job);

            // Reversing the newest-first cell list gives the expected oldest-first execution
            // order.
            Assert.Equal(_cells.AsEnumerable().Reverse(), _executed.Select(x => x.Cell));
            // The first executed cell, the oldest, is the only one that also merges.
            Assert.Equal(
                new[] { RollupOperation.RollupAndMergeVhdMethodBasedVolumeImages, RollupOperation.RollupVhdMethodBasedVolumeImages, RollupOperation.RollupVhdMethodBasedVolumeImages },
                _executed.Select(x => x.Operation).ToArray());
        }

        [Fact]
        public void AMachineWhoseRepositoryIsNotMountedIsNotRolledUp()
        {
            // An offline repository is treated as not mounted.
            var job = CreateJob(RepositoryStatus.Offline);

            var error = Assert.Throws<InvalidOperationException>(() => Run(job));
            Assert.Equal(RollupLocalization.RepositoryIsNotMounted, error.Message);
            // The refusal comes before any cell is planned or executed.
            Assert.Empty(_planned);
            Assert.Empty(_executed);
        }
    }
}
