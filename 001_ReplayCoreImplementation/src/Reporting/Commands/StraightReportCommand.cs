using System.Diagnostics.CodeAnalysis;
using Replay.Logging;
using Replay.Reporting.Contracts;
using Replay.Reporting.Contracts.Parameters;
using Replay.Reporting.Contracts.SummaryReport;
using Replay.Reporting.Implementation;

namespace Replay.Core.Implementation.Reporting.Commands
{
    /// <summary>
    /// Base class for report generators which should fetch data and create ReportDocument.
    /// </summary>
    /// <typeparam name="TReportData">Type of report data used to create ReportDocument (use ReportData<TReturnedData> or RepositoryReport).</typeparam>
    public abstract class StraightReportCommand<TReportData> : ReportCommand
    {
        protected StraightReportCommand(ReportFormat reportFormat)
            : base(reportFormat)
        {
        }

        /// <summary>
        /// Executes query and returns raw data.
        /// </summary>
        /// <returns>Raw data to be used in report.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate",
            Justification = "Performs a job and each time returns different result. Definetly not a propery.")]
        protected abstract TReportData GetReportData();

        /// <summary>
        /// Creates report document using raw data from query.
        /// </summary>
        /// <param name="reportData">Raw data returned from GetReportData.</param>
        /// <returns>Report document ready to be used by IReportPrinter.</returns>
        protected abstract ReportDocument CreateReportDocument(TReportData reportData);

        /// <summary>
        /// The data is fetched first and outside the timing, so only document building is measured.
        /// If GetReportData throws, no document is started and the exception reaches the caller of
        /// Execute.
        /// </summary>
        protected override ReportDocument CreateReport()
        {
            TReportData reportDataQueryResult = GetReportData();

            ReportDocument reportDocument =
                Logger.WithTimeTracking(
                    "Preparing report document",
                    () => CreateReportDocument(reportDataQueryResult));

            return reportDocument;
        }
    }
}
