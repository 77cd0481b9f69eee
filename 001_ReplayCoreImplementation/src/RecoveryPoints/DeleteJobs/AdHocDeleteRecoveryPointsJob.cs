/*
 * Runs an ad hoc delete of one agent's recovery points whose timestamps fall between the request's
 * start and end times, carried out as a rollup plan. The job must be set up through
 * InitializeJobInternal, which writes the summary, before DoDeleteJob runs. DoDeleteJob first
 * checks that the range has recovery points and no seed-drive points, then builds the plan while
 * the used volume image ids are registered, refuses plans that would merge orphaned images, and
 * runs the rollup. Rollup progress comes back through RollupProgressCallback, which reads the plan
 * stored in a field.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Replay.Core.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.RecoveryPoints.DeleteJobs
{
    [BackgroundJobStaticInfo(BackgroundJobType.AdHocDeleteRecoveryPointsJob, IsCancelable = true, JobProgressUnitName = "bytes")]
    public class AdHocDeleteRecoveryPointsJob : DeleteRecoveryPointsJobBase
    {
        readonly AdHocDeleteRecoveryPointsRequest _adhocDeleteRecoveryPointsRequest;
        /// <summary>
        /// Set in DoDeleteJob before the rollup starts, and read by RollupProgressCallback for the
        /// total byte count, so it is not null while progress is reported.
        /// </summary>
        CellRollupPlan _adhocDeletePlan;

        public AdHocDeleteRecoveryPointsJob(AdHocDeleteRecoveryPointsRequest request)
            : base(request)
        {
            _adhocDeleteRecoveryPointsRequest = request;
        }

        public override IEnumerable<string> UsedVolumeImagesIds
        {
            get
            {
                // Ids of every volume image in the cell plus each direct next image lying outside
                // it. For example, with A and B in range and B followed by C outside it, the
                // result is A, B, C. A child shared by two in-range images shows up twice.
                List<IVolumeImage> volumeImagesWithinCell = RollupHelper.GetAllVolumeImages(AgentId, CellToDelete.LowerBound, CellToDelete.UpperBound).ToList();
                List<IVolumeImage> volumeImagesOutsideRange =
                    volumeImagesWithinCell.SelectMany(vi => vi.NextImages).Where(child => !volumeImagesWithinCell.Contains(child)).ToList();

                return volumeImagesWithinCell.Select(vi => vi.Id).Concat(volumeImagesOutsideRange.Select(vi => vi.Id));
            }
        }

        /// <summary>
        /// Single() throws unless the request names exactly one agent, so every member that reads
        /// AgentId depends on that.
        /// </summary>
        Guid AgentId => Request.AgentIds.Single();

        AgentInfoSummary AgentInfo
        {
            get
            {
                IAgent agent;
                // For an agent missing from AllAgents, a summary is built with the agent id as its
                // display name, so the summary text and the planner still get an agent.
                if (!AgentsProvider.AllAgents.TryGetValue(AgentId, out agent))
                {
                    return new AgentInfoSummary { Id = AgentId, DisplayName = AgentId.ToString() };
                }

                return agent.GetInfoSummary();
            }
        }

        /// <summary>
        /// A new cell is built on each read from the request's start and end times.
        /// </summary>
        GranularityCell CellToDelete => new GranularityCell
                                        {
                                            LowerBound = _adhocDeleteRecoveryPointsRequest.StartTime,
                                            UpperBound = _adhocDeleteRecoveryPointsRequest.EndTime
                                        };

        protected override void InitializeJobInternal()
        {
            base.InitializeJobInternal();

            Summary = SafeFormatter.Format(
                RecoveryPointsLocalization.Culture,
                RecoveryPointsLocalization.DeletingRecoveryPointsFrom,
                CellToDelete.LowerBound.ToLocalTime().ToString(RecoveryPointsLocalization.Culture),
                CellToDelete.UpperBound.ToLocalTime().ToString(RecoveryPointsLocalization.Culture),
                AgentInfo.DisplayName);
        }

        protected override void DoDeleteJob()
        {
            Phase = RecoveryPointsLocalization.DeletingRecoveryPoints;

            // Validation comes before the registration and the planning, so an empty or seed-drive
            // range fails without planning work.
            Validate(CellToDelete);

            using (RegisterUsedVolumeImageIds())
            {
                _adhocDeletePlan = CreateAdHocDeletePlan();

                // Checked after planning because orphaned images are only known from the plan's
                // chains; the job then throws before any rollup work begins.
                if (HasOrphanedRecoveryPointsToMerge(_adhocDeletePlan))
                {
                    throw new InvalidOperationException(RecoveryPointsLocalization.RangeContainsOrphanedRecoveryPointsException);
                }

                CellRollupExecutor.DoCellRollup(_adhocDeletePlan, CancellationToken, RollupProgressCallback);
            }
        }

        void Validate(GranularityCell cell)
        {
            if (!HasAnyRecoveryPoints(cell))
            {
                throw new InvalidOperationException(RecoveryPointsLocalization.NothingToDeleteException);
            }

            if (HasOutstandingSeedDrive(cell))
            {
                throw new InvalidOperationException(RecoveryPointsLocalization.RangeContainsRecoveryPointsFromSeedDriveException);
            }
        }

        bool HasAnyRecoveryPoints(GranularityCell cell)
        {
            var allRps = RecoveryPointsProvider.QueryRecoveryPoints(AgentId, false, false);
            // Both bounds are inclusive: a point stamped exactly at StartTime or EndTime counts.
            return allRps.Values.Any(rp => rp.UtcCreateTimestamp >= cell.LowerBound && rp.UtcCreateTimestamp <= cell.UpperBound);
        }

        bool HasOutstandingSeedDrive(GranularityCell cell)
        {
            var seedDriveRps = RollupHelper.GetSeedDriveRecoveryPoints(AgentId, cell.LowerBound, cell.UpperBound);
            return seedDriveRps.Any();
        }

        static bool HasOrphanedRecoveryPointsToMerge(CellRollupPlan plan)
        {
            // True when any volume image in any chain the plan would merge is marked orphaned.
            return plan.ChainsToMerge.AsEnumerable().Any(collection => collection.Any(vi => vi.IsOrphaned));
        }

        CellRollupPlan CreateAdHocDeletePlan()
        {

            CellRollupPlan plan = Planner.CreatePlan(AgentInfo, CellToDelete, RollupOperation.AdHocDelete);
            // The plan's byte total is replaced with the calculator's figure for the cell, which
            // becomes TotalWork in progress reports.
            plan.TotalBytesToShow = RollupCalculator.GetTotalBytesToShow(CellToDelete, AgentId);
            return plan;
        }

        void RollupProgressCallback(ulong progressBytesDone, string phase)
        {
            ProgressCallbackHandlerRollup(progressBytesDone, _adhocDeletePlan.TotalBytesToShow, phase);
        }

        void ProgressCallbackHandlerRollup(ulong progressDone, ulong totalToDo, string phase)
        {
            TotalWork = totalToDo;
            Progress = progressDone;

            // A null phase keeps the phase already shown.
            if (phase != null)
                Phase = phase;
        }
    }
}
