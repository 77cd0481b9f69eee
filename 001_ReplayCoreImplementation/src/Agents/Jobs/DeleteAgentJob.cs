namespace Replay.Core.Implementation.Agents.Jobs
{
    using System;
    using System.Linq;

    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Agents.Jobs;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.Utilities;
    using Replay.Core.Implementation.BackgroundJobs;
    using Replay.Localization.Base.Contracts;

    /// <summary>
    /// Removes machines from the Core: their other jobs are cancelled (those that keep or read recovery points only when the
    /// recovery points go too), their recovery points are deleted when asked, and each machine leaves the agents storage,
    /// with the deleting and deleted agent events around it. The Hyper-V removals derive from it.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Nothing to dispose")]
    [BackgroundJobStaticInfo(BackgroundJobType.DeleteAgent, IsCancelable = false, JobProgressUnitName = "machines")]
    public class DeleteAgentJob : BackgroundJob, IDeleteAgentJob
    {
        public DeleteAgentJob(DeleteAgentJobRequest request)
            : base(request)
        {
        }

        public new DeleteAgentJobRequest Request => (DeleteAgentJobRequest)base.Request;

        [ExternalDependency]
        public IAgentsStorage AgentsStorage { get; set; }

        [ExternalDependency]
        public IBackgroundJobsProvider BackgroundJobsProvider { get; set; }

        [ExternalDependency]
        public IAgentJobsCanceler AgentJobsCanceler { get; set; }

        [ExternalDependency]
        public IAgentsServiceEventsRaiser AgentsServiceEventsRaiser { get; set; }

        [ExternalDependency]
        public IRecoveryPointsService RecoveryPointsService { get; set; }

        [ExternalDependency]
        public IAgentNotFoundExceptionFactory AgentNotFoundExceptionFactory { get; set; }

        protected override Action JobActionInternal
        {
            get { return DeleteAgent; }
        }

        protected override void InitializeJobInternal()
        {
            Summary = SafeFormatter.Format(AgentsLocalization.Culture, AgentsLocalization.DeleteAgentJobSummary);
        }

        /// <summary>
        /// Removes every machine of the request. A machine the Core no longer knows is reported with
        /// <see cref="AgentNotFoundException"/> (the Hyper-V host removal tolerates that for its machines).
        /// </summary>
        protected void DeleteAgent()
        {
            bool deleteRecoveryPoints = Request.DeleteRecoveryPoints;
            foreach (Guid agentId in Request.AgentIds.ToList())
            {
                IAgent agent;
                if (!AgentsStorage.AllAgents.TryGetValue(agentId, out agent))
                {
                    throw AgentNotFoundExceptionFactory.CreateAgentNotFoundException<IAgent>(agentId);
                }

                Logger.Info("Removing machine '{0}' ({1}), recovery points {2}", agent.DisplayName, agentId, deleteRecoveryPoints ? "deleted" : "kept");
                var args = new AgentEventArgs(agent) { DeleteRecoveryPoints = deleteRecoveryPoints };
                AgentsServiceEventsRaiser.OnAgentDeleting(args);

                // Other jobs of the machine end first; this removal itself is never among them.
                if (AgentJobsCanceler != null)
                {
                    AgentJobsCanceler.CancelAllJobsForAgentWithId(agentId, deleteRecoveryPoints).Wait(CancellationToken);
                }

                if (deleteRecoveryPoints && RecoveryPointsService != null)
                {
                    IBackgroundJob deleteRecoveryPointsJob = RecoveryPointsService.DeleteAgentRecoveryPoints(agentId);
                    if (deleteRecoveryPointsJob != null && deleteRecoveryPointsJob.Task != null)
                    {
                        deleteRecoveryPointsJob.Task.Wait(CancellationToken);
                    }
                }

                AgentsStorage.Remove(agent);
                agent.RemoveAgentInfoCache();
                AgentsServiceEventsRaiser.OnAgentDeleted(args);
                agent.Configuration.ProtectionSettings.Delete();
                var disposable = agent as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
        }
    }
}
