using Replay.Core.Contracts.AutoReporting;
using Replay.Core.Contracts.Reporting;

namespace Replay.Core.Implementation.AutoReporting
{
    /// <summary>
    /// Represents a factory for <see cref="ReportDocumentRequest"/>s.
    /// </summary>
    public interface IReportRequestFactory
    {
        /// <summary>
        /// Creates a report document request according to the specified configuration.
        /// </summary>
        /// <param name="autoReportConfiguration">The automatic report configuration.</param>
        /// <returns>The report document request according to the specified configuration.</returns>
        ReportDocumentRequest CreateReportDocumentRequest( AutoReportConfiguration autoReportConfiguration );
    }
}
