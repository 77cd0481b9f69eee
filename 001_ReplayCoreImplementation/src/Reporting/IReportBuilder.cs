/*
 * Declares report creation two ways: a direct call that returns the document, and a start call
 * that returns a Guid.
 */
using System;
using Replay.Core.Contracts.Reporting;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.Reporting
{
    public interface IReportBuilder
    {
        ReportDocument CreateReport(ReportDocumentRequest request);
        Guid StartCreatingReport(ReportDocumentRequest request);
    }
}
