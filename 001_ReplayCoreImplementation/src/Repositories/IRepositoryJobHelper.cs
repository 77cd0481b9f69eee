/*
 * Declares one operation: cancelling a repository's active jobs created before a given timestamp,
 * except those matched by the excluded-jobs predicate.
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
    public interface IRepositoryJobHelper
    {
        void CancelAllActiveRepositoryJobs(Guid repositoryId, DateTime createdBeforeTimestamp, IJobPredicate excludedJobsPredicate);
    }
}
