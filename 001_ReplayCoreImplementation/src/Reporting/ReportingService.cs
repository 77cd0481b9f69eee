/*
 * Answers the report data queries by turning each request into a JobInfoFilterParameters with
 * fetch options and running them through the reports storage service. The six public queries
 * differ only in which ids restrict the jobs (this Core's own id, the request's Core ids or the
 * request's agent ids) and in whether only failed jobs are wanted. All of them go through Select,
 * which also fixes the sort order and the projection into ReportItem.
 */
namespace Replay.Core.Implementation.Reporting
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Common.Contracts.ApplicationId;
    using Contracts.BackgroundJobs;
    using Contracts.Reporting;
    using Storage;

    /// <summary>
    /// The job and failure report data read from the job history (the reports storage): the jobs of this Core, of the
    /// given Cores or of the given machines that started within the request's period, newest first.
    /// </summary>
    public class ReportingService : IReportingService
    {
        private readonly IReportsStorageService _reportsStorageService;
        private readonly IApplicationIdService _applicationIdService;

        public ReportingService(IReportsStorageService reportsStorageService, IApplicationIdService applicationIdService)
        {
            _reportsStorageService = reportsStorageService;
            _applicationIdService = applicationIdService;
        }

        public IEnumerable<ReportItem> GetSelfJobReportData(SelfReportRequest request)
        {
            // The running Core's id from the application id service limits the self reports to
            // this Core's own jobs.
            return Select(request, new[] { _applicationIdService.CoreId }, null, JobStatusFlags.None);
        }

        public IEnumerable<ReportItem> GetSelfFailureReportData(SelfReportRequest request)
        {
            // Failure reports differ from job reports only in passing Failed instead of None as
            // the status flags.
            return Select(request, new[] { _applicationIdService.CoreId }, null, JobStatusFlags.Failed);
        }

        public IEnumerable<ReportItem> GetCoreJobReportData(CoreReportRequest request)
        {
            return Select(request, request.CoreIds, null, JobStatusFlags.None);
        }

        public IEnumerable<ReportItem> GetCoreFailureReportData(CoreReportRequest request)
        {
            return Select(request, request.CoreIds, null, JobStatusFlags.Failed);
        }

        public IEnumerable<ReportItem> GetAgentJobReportData(AgentReportRequest request)
        {
            // Agent reports pass no Core ids and restrict by the request's agent ids instead.
            return Select(request, null, request.AgentIds, JobStatusFlags.None);
        }

        public IEnumerable<ReportItem> GetAgentFailureReportData(AgentReportRequest request)
        {
            return Select(request, null, request.AgentIds, JobStatusFlags.Failed);
        }

        public DatabaseCoresIdentityDictionary GetDatabaseCoreIds()
        {
            // Wraps whatever Core ids the reports storage returns into the dictionary type the
            // contract asks for.
            return new DatabaseCoresIdentityDictionary(_reportsStorageService.GetCoreIds());
        }

        /// <summary>
        /// Builds one filter from the request period and the given ids and statuses; e.g.
        /// GetCoreFailureReportData for Cores A and B over one week yields CoreIds A and B,
        /// AgentsIds null, Failed, and the week's StartTime and EndTime as the start-time bounds.
        /// </summary>
        private IEnumerable<ReportItem> Select(ReportDataRequest request, IEnumerable<Guid> coreIds, IEnumerable<Guid> agentIds, JobStatusFlags statuses)
        {
            var filter = new JobInfoFilterParameters
            {
                CoreIds = coreIds,
                AgentsIds = agentIds,
                JobStatusFlags = statuses,
                MinStartTime = request.StartTime,
                MaxStartTime = request.EndTime
            };
            // Newest start time first; the projection turns each record into a row and joins its
            // agent names with ", ", so agents X and Y give "X, Y".
            var options = new FetchOptions<JobInfoRecord, ReportItem>
            {
                OrderByKeyId = x => x.StartTime,
                OrderByDirection = OrderByDirection.Descending,
                Projection = x => new ReportItem
                {
                    JobId = x.JobId,
                    CoreId = x.CoreId,
                    CoreName = x.CoreName,
                    AgentNames = string.Join(", ", x.AgentNames),
                    JobType = x.JobType,
                    JobSummary = x.JobSummary,
                    JobStatus = x.JobStatus,
                    StartTime = x.StartTime,
                    EndTime = x.EndTime,
                    ErrorMessage = x.ErrorMessage,
                    ErrorDetails = x.ErrorDetails
                }
            };
            // ToList runs the query here, so callers get a finished list and the storage is not
            // queried again on each enumeration.
            return _reportsStorageService.GetMatchingJobs(filter, options).ToList();
        }
    }
}
