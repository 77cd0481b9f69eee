/*
 * Deletes the orphaned volume images that belong to one recovery point. InitializeJobInternal
 * loads the recovery point by the requested id and stores it in a field; UsedVolumeImagesIds and
 * DoDeleteJob both read that field, so it must run first. DoDeleteJob works out an agent name for
 * the summary and then waits on a delete of the point's orphan images while holding the delete
 * lock.
 */
using System.Collections.Generic;
using System.Linq;

using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.RecoveryPoints.DeleteJobs
{
    [BackgroundJobStaticInfo(BackgroundJobType.DeleteOrphanVolumeImagesChainJob, IsCancelable = true, JobProgressUnitName = "bytes")]
    public class DeleteOrphanVolumeImagesChainJob : DeleteRecoveryPointsJobBase
    {
        readonly DeleteOrphanVolumeImagesChainRequest _deleteOrphanVolumeImagesChainJobRequest;
        IRecoveryPoint _recoveryPoint;

        public DeleteOrphanVolumeImagesChainJob(DeleteOrphanVolumeImagesChainRequest request)
            : base(request)
        {
            _deleteOrphanVolumeImagesChainJobRequest = request;
        }

        /// <summary>
        /// The Select runs each time the sequence is enumerated, so the dependent images are read
        /// again on every pass.
        /// </summary>
        public override IEnumerable<string> UsedVolumeImagesIds => _recoveryPoint.GetAllDependentVolumeImages().Select(vi => vi.Id);

        protected override void InitializeJobInternal()
        {
            base.InitializeJobInternal();
            _recoveryPoint = RecoveryPointsProvider.GetRecoveryPoint(_deleteOrphanVolumeImagesChainJobRequest.RecoveryPointId);
        }

        protected override void DoDeleteJob()
        {
            IAgent agent;
            string agentName = RecoveryPointsLocalization.UnknownAgent;
            // The agent name comes from AllKnownAgents by the request's agent id, then from the
            // recovery points info for the point's own agent id, and otherwise stays the unknown
            // agent text, with a debug log line.
            if (AgentsProvider.AllKnownAgents.TryGetValue(Request.AgentIds.SingleOrDefault(), out agent))
            {
                agentName = agent.DisplayName;
            }
            else
            {
                var agentsInfo = AgentsRecoveryPointsProvider.GetAgentRecoveryPointsInfo(_recoveryPoint.AgentId);
                if (agentsInfo != null)
                    agentName = agentsInfo.AgentDisplayName;
                else
                    Logger.Debug("{0}: Unable to find agent name", this.GetType().Name);
            }
            Summary = SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.DeletingOrphanedChainOfVolumeImages, _recoveryPoint.DisplayName, agentName);

            Phase = RecoveryPointsLocalization.DeletingRecoveryPoints;
            // Only the point's orphan volume images are locked and deleted; the lock is released
            // when the block ends, after Wait returns.
            using (var volumeImageDeleter = RecoveryPointsService.LockForDelete(_recoveryPoint.GetOrphanVolumeImages()))
            {
                volumeImageDeleter.StartDelete(CancellationToken, ProgressCallbackHandlerDelete).Wait();
            }
        }
    }
}
