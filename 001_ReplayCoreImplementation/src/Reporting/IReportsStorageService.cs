/*
 * Defines a database repository of job info records with reporting queries on top. It returns core
 * ids by Guid, core and agent counts, and the earliest and latest job start times. Every filtered
 * query takes JobInfoFilterParameters: it counts matches, fetches them projected to TOutput
 * through FetchOptions either directly or deferred, or groups statistics by agent Guid.
 */
namespace Replay.Core.Implementation.Reporting
{
    using System;
    using System.Collections.Generic;
    using Storage;
    using Core.Contracts.Reporting;
    using Replay.Reporting.Contracts.SummaryReport;
    using System.Diagnostics.CodeAnalysis;

    public interface IReportsStorageService : IDatabaseStorageRepository<JobInfoRecord>
    {
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This queries database, definitely shouldn't be a property")]
        IDictionary<Guid, string> GetCoreIds();
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This queries database, definitely shouldn't be a property")]
        long GetCoreCount();
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This queries database, definitely shouldn't be a property")]
        long GetAgentCount();
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This queries database, definitely shouldn't be a property")]
        DateTime GetEarliestJobStartTime();
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This queries database, definitely shouldn't be a property")]
        DateTime GetLatestJobStartTime();
        
        /// <summary>
        /// The count and the two fetch methods take the same filter type, so one filter object can
        /// drive a count and a fetch of the same matches.
        /// </summary>
        long GetMatchingJobsCount(JobInfoFilterParameters filterParameters);
        /// <summary>
        /// FetchOptions binds the projection to JobInfoRecord, and the caller picks TOutput per
        /// query. The Deferred variant returns a DeferredResultCollection instead of a plain
        /// enumerable.
        /// </summary>
        IEnumerable<TOutput> GetMatchingJobs<TOutput>(JobInfoFilterParameters filterParameters, FetchOptions<JobInfoRecord, TOutput> fetchOptions);
        DeferredResultCollection<TOutput> GetMatchingJobsDeferred<TOutput>(JobInfoFilterParameters filterParameters, FetchOptions<JobInfoRecord, TOutput> fetchOptions);
        /// <summary>
        /// Maps one JobStatistic to each agent Guid, whereas GetJobsSummaryByAgentId maps each
        /// agent to a sequence of ExtendedJobStatistic.
        /// </summary>
        IDictionary<Guid, JobStatistic> GetJobsStatisticByAgentId(JobInfoFilterParameters filterParameters);       
        IDictionary<Guid, IEnumerable<ExtendedJobStatistic>> GetJobsSummaryByAgentId(JobInfoFilterParameters filterParameters);
    }
}
