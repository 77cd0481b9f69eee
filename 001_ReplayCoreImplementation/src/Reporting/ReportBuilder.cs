/*
 * Runs report commands obtained from the commands factory, either on the caller's thread or on a
 * long-running task. For background work the command's Id is the report id, and the
 * DoneReportsStorage entry under it goes from an info with no document to either the document or
 * an error, with IsReady set in both cases.
 */
using System;
using System.Threading.Tasks;
using Replay.Core.Contracts.Reporting;
using Replay.Logging;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.Reporting
{
    /// <summary>
    /// Makes report documents, at once or in the background; a background report is kept in the
    /// done reports storage under the id returned when it was started.
    /// </summary>
    public class ReportBuilder : IReportBuilder
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IReportCommandsFactory _commandsFactory;
        private readonly IDoneReportsStorage _doneReportsStorage;

        public ReportBuilder(IReportCommandsFactory commandsFactory, IDoneReportsStorage doneReportsStorage)
        {
            _commandsFactory = commandsFactory;
            _doneReportsStorage = doneReportsStorage;
        }

        public ReportDocument CreateReport(ReportDocumentRequest request)
        {
            // Synchronous path: the command runs on the caller's thread, nothing is stored, and
            // any exception reaches the caller.
            return _commandsFactory.CreateCommand(request).Execute();
        }

        public Guid StartCreatingReport(ReportDocumentRequest request)
        {
            var command = _commandsFactory.CreateCommand(request);
            var info = new ReportDocumentInfo { Id = command.Id, Request = request, CreationTime = DateTime.UtcNow };
            // The pending entry is stored before the task starts, so a caller polling with the
            // returned id finds it at once, before IsReady is set.
            _doneReportsStorage.Add(null, info);
            // LongRunning hints to the scheduler that the work should get its own thread rather
            // than a pool thread.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var document = command.Execute();
                    // The same info object is changed and then stored again, so readers already
                    // holding it also see Format and IsReady change.
                    info.Format = document.Format;
                    info.IsReady = true;
                    _doneReportsStorage.Add(document, info);
                }
                catch (Exception e)
                {
                    _logger.ErrorException(e, "Report {0} could not be made", command.Id);
                    // On failure the document stays null and the error travels on the info; the
                    // exception is logged and not rethrown, so the task itself ends normally.
                    info.Error = new WCFClientBase.ServerError(e);
                    info.IsReady = true;
                    _doneReportsStorage.Add(null, info);
                }
            }, TaskCreationOptions.LongRunning);
            // The id returns right away, whether or not the task has finished.
            return command.Id;
        }
    }
}
