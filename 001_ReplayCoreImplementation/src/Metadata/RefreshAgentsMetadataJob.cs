/*
 * Parent background job that refreshes metadata for a list of agents by fanning out one child job
 * per agent. Initialization sets total work to the number of agent ids. The job action first
 * creates and registers every child, then starts them in parallel and waits for each. Progress is
 * recomputed from the children's completion state whenever a child changes. On cancellation, total
 * work is pulled down to the current progress.
 */
namespace Replay.Core.Implementation.Metadata
{
    using System;
    using System.Linq;
    using System.Threading;

    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.Metadata;
    using Replay.Core.Contracts.Utilities;
    using Replay.Core.Implementation.BackgroundJobs;
    using Replay.Reporting.Contracts;

    [BackgroundJobStaticInfo(
        BackgroundJobType.RefreshAgentsMetadataJob,
        IsCancelable = true,
        JobProgressUnitName = "machines")]
    public class RefreshAgentsMetadataJob : ParentBackgroundJob
    {
        public RefreshAgentsMetadataJob(RefreshAgentsMetadataJobRequest request)
            : base(request)
        {
        }

        public new RefreshAgentsMetadataJobRequest Request => (RefreshAgentsMetadataJobRequest)base.Request;

        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        protected override Action JobActionInternal => RefreshAgentsMetadata;

        /// <summary>
        /// Takes a snapshot of ChildJobs with ToArray before counting, then sets Progress to the
        /// number of completed children rather than incrementing it, so repeated change
        /// notifications for one child cannot overcount.
        /// </summary>
        protected override void OnChildJobChanged(object sender, BackgroundJobEventArgs args)
        {
            IChildBackgroundJob[] jobs = ChildJobs.ToArray();
            Progress = (ulong)jobs.Count(job => job.Status.IsCompleted());
        }

        protected override void InitializeJobInternal()
        {
            Summary = MetadataLocalization.RefreshAgentsMetadataJob;
            // One unit of work per agent, matching the completion count used for Progress.
            TotalWork = (ulong)Request.AgentIds.Count;
        }

        private void RefreshAgentsMetadata()
        {
            // All children are registered before any start, so progress is always counted against
            // the full set.
            CreateRefreshAgentMetadataChildJobs();
            RunRefreshAgentMetadataChildJobs();
        }

        private void CreateRefreshAgentMetadataChildJobs()
        {
            foreach (Guid agentId in this.Request.AgentIds)
            {
                RefreshAgentMetadataJobRequest childRequest = new RefreshAgentMetadataJobRequest
                {
                        AgentIds = new AgentIdsCollection { agentId },
                        ParentBackgroundJob = this
                };

                IChildBackgroundJob childJob = BackgroundJobInstanceBuilder.CreateJob(childRequest) as IChildBackgroundJob;

                AddChildJob(childJob);
            }
        }

        private void RunRefreshAgentMetadataChildJobs()
        {
            // ForAll runs the children on PLINQ worker threads; each worker starts a child and
            // blocks in Wait until it finishes. An exception from any worker surfaces from ForAll
            // wrapped in an AggregateException.
            ChildJobs.AsParallel().ForAll(childJob =>
                {
                    try
                    {
                        // Checked before starting a child, so once cancellation is requested,
                        // children not yet started are never started.
                        CancellationToken.ThrowIfCancellationRequested();

                        childJob.StartJob();
                        childJob.Wait();
                    }
                    catch (OperationCanceledException)
                    {
                        Logger.Warn("Refresh agent metadata job has been cancelled for agent with id '{0}'.", childJob.Request.AgentIds.Single());
                        // Sets total work to current progress so the job reads as finished at its
                        // current count: 5 agents with 2 completed gives a TotalWork of 2 instead
                        // of 5.
                        TotalWork = Progress;
                        throw;
                    }
                });
        }
    }
}
