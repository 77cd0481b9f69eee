using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Logging;

namespace Replay.Core.Implementation.NightlyJobs
{
    /// <summary>
    /// A registered nightly job: runs its method for the enabled agents and waits until every
    /// background job that the method started has ended.
    /// </summary>
    public class NightlyJobAction
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IBackgroundJobsOrganizer _backgroundJobsOrganizer;

        public NightlyJobAction(IBackgroundJobsOrganizer backgroundJobsOrganizer, NightlyJobDescriptor jobDescriptor)
        {
            _backgroundJobsOrganizer = backgroundJobsOrganizer;
            JobDescriptor = jobDescriptor;
        }

        public NightlyJobDescriptor JobDescriptor { get; private set; }

        /// <summary>
        /// Starts the nightly job method in its own task. The task ends when all jobs whose ids the
        /// method returned are done, or when the token is canceled.
        /// </summary>
        public Task Start(AgentIdsCollection agentIds, CancellationToken cancellationToken, Guid transactionId)
        {
            var jobNames = string.Join(", ", JobDescriptor.Ids);
            return Task.Factory.StartNew(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                _logger.Debug("Starting nightly job {0} (transaction {1}) for {2} agents", jobNames, transactionId, agentIds.Count);

                var startedJobIds = (JobDescriptor.NightlyJobMethod(cancellationToken, transactionId, agentIds) ?? Enumerable.Empty<Guid>()).ToList();

                foreach (var jobId in startedJobIds)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var job = _backgroundJobsOrganizer.FindById(jobId, true);
                    if (job == null || job.IsDone || job.Task == null)
                    {
                        continue;
                    }
                    WaitForJob(job, cancellationToken);
                }

                _logger.Debug("Nightly job {0} (transaction {1}) finished", jobNames, transactionId);
            }, cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        private static void WaitForJob(IBackgroundJob job, CancellationToken cancellationToken)
        {
            try
            {
                job.Task.Wait(cancellationToken);
            }
            catch (AggregateException)
            {
                // The job records its own failure; the nightly job only waits for it to end.
            }
        }
    }
}
