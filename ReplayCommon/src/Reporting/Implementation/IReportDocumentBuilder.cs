/*
 * Contract for turning report data, its description and the printing parameters into a finished
 * document. Three methods take a ReportData of one item type, while the repository report takes a
 * single RepositoryReport.
 */
using Replay.Reporting.Contracts;
using Replay.Reporting.Contracts.Parameters;
using Replay.Reporting.Contracts.SummaryReport;

namespace Replay.Reporting.Implementation
{
    /// <summary>
    /// Renders report data into a document of the requested format.
    /// </summary>
    public interface IReportDocumentBuilder
    {
        ReportDocument CreateSummaryReport(ReportData<SummaryReportItem> reportData, SummaryReportDataDescription dataDescription, PrintingParameters parameters);

        ReportDocument CreateNostalgiaReport(ReportData<NostalgiaReportItem> reportData, SummaryReportDataDescription dataDescription, PrintingParameters parameters);

        ReportDocument CreateJobSummaryReport(ReportData<JobSummaryReportItem> reportData, JobSummaryReportDataDescription dataDescription, PrintingParameters parameters);

        /// <summary>
        /// Receives one RepositoryReport directly rather than a list of items.
        /// </summary>
        ReportDocument CreateRepositoryReport(RepositoryReport reportData, RepositoryReportDataDescription dataDescription, PrintingParameters parameters);
    }
}
