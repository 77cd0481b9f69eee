/*
 * Queries background job records by search parameters in four forms: a count, a full list, one
 * page given page size and page number, and a deferred collection. The deferred form takes two
 * projections to the same TResult: a delegate over BackgroundJobInfo and an expression tree over
 * JobInfoRecord.
 */
using Replay.Core.Contracts.BackgroundJobs;
using System.Collections.Generic;
using System;
using System.Linq.Expressions;
using Replay.Core.Implementation.Reporting;
using Replay.Core.Implementation.Storage;

namespace Replay.Core.Implementation.BackgroundJobs
{
    public interface IBackgroundJobInfoRetriever
    {
        int GetMatchingJobsCount(BackgroundJobSearchParameters jobSearchParameters);
        IEnumerable<BackgroundJobInfoLight> GetMatchingJobs(BackgroundJobSearchParameters jobSearchParameters);
        IEnumerable<BackgroundJobInfoLight> GetMatchingJobs(BackgroundJobSearchParameters jobSearchParameters, int jobsPerPage, int page);

        IDeferredResultCollection<TResult> GetMatchingJobsDeferred<TResult>(BackgroundJobSearchParameters jobSearchParameters, Func<BackgroundJobInfo, TResult> infoProjection, Expression<Func<JobInfoRecord, TResult>> recordProjection);
    }
}
