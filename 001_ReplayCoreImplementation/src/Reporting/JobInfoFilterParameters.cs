/*
 * Carries the selection criteria that ReportingService builds for
 * IReportsStorageService.GetMatchingJobs; that service sets only the Core or agent ids, the status
 * flags and the start-time period, and leaves every other member at its default.
 */
using System;
using System.Collections.Generic;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.Reporting
{
    /// <summary>
    /// Selects records of the job history; an empty list or a default time means no restriction.
    /// </summary>
    public class JobInfoFilterParameters
    {
        public IEnumerable<Guid> CoreIds { get; set; }

        public IEnumerable<Guid> AgentsIds { get; set; }

        public IEnumerable<Guid> ExcludedJobsIds { get; set; }

        public IEnumerable<BackgroundJobType> JobTypes { get; set; }

        public BackgroundJobKindFlags JobKindFlags { get; set; }

        /// <summary>
        /// ReportingService passes None for job reports and Failed for failure reports.
        /// </summary>
        public JobStatusFlags JobStatusFlags { get; set; }

        public DateTime MinStartTime { get; set; }

        public DateTime MaxStartTime { get; set; }

        public DateTime MaxCreationTime { get; set; }

        public BackgroundJobSearchMethod SummarySearchMethod { get; set; }

        public string SummarySearchPattern { get; set; }

        public string SummarySearchOptions { get; set; }
    }
}
