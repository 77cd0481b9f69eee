/*
 * Declares a factory that maps a report document request to the IReportCommand that executes it.
 */
using Replay.Core.Contracts.Reporting;
using Replay.Core.Implementation.Reporting.Commands;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.Reporting
{
    public interface IReportCommandsFactory
    {
        IReportCommand CreateCommand(ReportDocumentRequest request);
    }
}
