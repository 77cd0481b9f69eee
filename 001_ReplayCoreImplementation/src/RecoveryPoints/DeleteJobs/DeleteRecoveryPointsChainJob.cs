/*
 * Deletes one recovery point together with its dependent volume images, reporting progress in
 * percent. InitializeJobInternal loads the recovery point by the requested id and must run before
 * UsedVolumeImagesIds or DoDeleteJob reads it. DoDeleteJob holds the used volume image
 * registration, writes the summary, then locks and waits on the deletion of the dependent images.
 * The request's SkipIncremental flag is passed to both lookups of dependent images.
 */
using System.Collections.Generic;
using System.Linq;

using Replay.Core.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.RecoveryPoints.DeleteJobs
{
    [BackgroundJobStaticInfo(BackgroundJobType.DeleteRecoveryPointsChainJob, IsCancelable = true, JobProgressUnitName = "percent")]
    public class DeleteRecoveryPointsChainJob : DeleteRecoveryPointsJobBase
    {
        readonly DeleteRecoveryPointsJobRequest _deleteRecoveryPointsJobRequest;
        IRecoveryPoint _recoveryPoint;

        public DeleteRecoveryPointsChainJob(DeleteRecoveryPointsJobRequest request)
            : base(request)
        {
            _deleteRecoveryPointsJobRequest = request;
        }

        /// <summary>
        /// Built with the same call and the same SkipIncremental flag as the set given to
        /// LockForDelete, so the registered ids are taken from the same query as the deleted
        /// images.
        /// </summary>
        public override IEnumerable<string> UsedVolumeImagesIds => _recoveryPoint.GetAllDependentVolumeImages(_deleteRecoveryPointsJobRequest.SkipIncremental).Select(vi => vi.Id);

        protected override void InitializeJobInternal()
        {
            base.InitializeJobInternal();
            _recoveryPoint = RecoveryPointsProvider.GetRecoveryPoint(_deleteRecoveryPointsJobRequest.RecoveryPointId);
        }

        protected override void DoDeleteJob()
        {
            using (RegisterUsedVolumeImageIds())
            {
                TotalWork = 100;

                IAgent agent;
                string agentName = RecoveryPointsLocalization.UnknownAgent;
                // When the agent is found, its cached agent info is cleared besides taking its
                // display name; an unknown agent leaves the name as the unknown agent text.
                if (AgentsProvider.AllAgents.TryGetValue(Request.AgentIds.SingleOrDefault(), out agent))
                {
                    agentName = agent.DisplayName;
                    agent.RemoveAgentInfoCache();
                }

                // The point's creation time is turned to local time and formatted with the
                // localization culture for the summary.
                Summary = SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.DeletingChainOfRecovery, _recoveryPoint.UtcCreateTimestamp.ToLocalTime().ToString(RecoveryPointsLocalization.Culture), agentName);
                Phase = RecoveryPointsLocalization.DeletingRecoveryPoints;
                using (var volumeImageDeleter = RecoveryPointsService.LockForDelete(_recoveryPoint.GetAllDependentVolumeImages(_deleteRecoveryPointsJobRequest.SkipIncremental)))
                {
                    Count = volumeImageDeleter.Count;
                    volumeImageDeleter.StartDelete(CancellationToken, ProgressCallbackHandlerDelete).Wait();
                }
            }
        }
    }
}
