/*
 * Cancels background jobs that are still active, were created before a given time and involve a
 * given repository, except jobs matched by a caller-supplied exclusion predicate. A retriever from
 * the factory maps each job to the repository ids it involves. The combined predicate goes to the
 * jobs organizer, and the call blocks until cancellation finishes or the wait times out.
 */
using System;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.O3E.DR;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories
{
    public class RepositoryJobHelper : IRepositoryJobHelper
    {
        private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IBackgroundJobsOrganizer _backgroundJobsOrganizer;

        private readonly IBackgroundJobRepositoriesRetrieverFactory _backgroundJobRepositoriesRetrieverFactory;

        public RepositoryJobHelper(IBackgroundJobsOrganizer backgroundJobsOrganizer, IBackgroundJobRepositoriesRetrieverFactory backgroundJobRepositoriesRetrieverFactory)
        {
            _backgroundJobsOrganizer = backgroundJobsOrganizer;
            _backgroundJobRepositoriesRetrieverFactory = backgroundJobRepositoriesRetrieverFactory;
        }

        public void CancelAllActiveRepositoryJobs(Guid repositoryId, DateTime createdBeforeTimestamp, IJobPredicate excludedJobsPredicate)
        {
            _logger.Info(O3ELocalization.CancelAllActiveRepositporyJob, repositoryId);
            // The exclusion only takes effect when it is a JobIs; null or any other predicate type
            // becomes a predicate that matches no job, so nothing is excluded.
            var excludedJobIs = excludedJobsPredicate as JobIs;
            var excludedJobs = excludedJobIs ?? new JobIs(job => false);

            var repositoryRetriever = _backgroundJobRepositoriesRetrieverFactory.Create();

            // A single retriever instance serves every job evaluated by this predicate.
            var jobShouldAffectRepository = new JobIs(job => repositoryRetriever.GetRepositoriesInvolvedIn(job).Any(id => id == repositoryId));
            // The wait is 3600 * 1000 * 3 milliseconds, which is three hours, and its result is
            // not checked.
            _backgroundJobsOrganizer.CancelWhere(
                    JobIs.Active
                        .And(JobIs.CreatedBefore(createdBeforeTimestamp))
                        .And(jobShouldAffectRepository)
                        .AndNot(excludedJobs))
                .Wait(3600 * 1000 * 3);
        }
    }
}
