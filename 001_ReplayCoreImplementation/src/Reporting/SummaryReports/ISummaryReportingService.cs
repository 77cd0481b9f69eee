/*
 * Contract for the data lookups of summary-type reports: one result item type per report kind,
 * with repository data available either from a request or from settings plus an explicit period.
 */
using System;
using Replay.Core.Contracts.Reporting;
using Replay.Reporting.Contracts.SummaryReport;

namespace Replay.Core.Implementation.Reporting.SummaryReports
{
    /// <summary>
    /// Gathers the data of summary, job summary and repository reports.
    /// </summary>
    public interface ISummaryReportingService
    {
        SummaryReportItem GetCoreSummaryReportData(SummaryReportRequest request);

        /// <summary>
        /// Only the nostalgia query also takes job history filter parameters, alongside the summary
        /// request.
        /// </summary>
        NostalgiaReportItem GetCoreNostalgiaSummaryReportData(SummaryReportRequest request, JobInfoFilterParameters filterParameters);

        RepositoryReport GetCoreRepositoryReportData(RepositoryReportRequest request);

        RepositoryReport GetRepositoryReportData(RepositoryReportSettings settings, DateTime startTime, DateTime endTime);

        JobSummaryReportItem GetJobSummaryReport(JobSummaryReportRequest request);
    }
}
