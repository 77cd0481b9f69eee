/*
 * Maps a report request to one command by testing the runtime type of its settings object and
 * builds the command from the request's format, and for most kinds its period. The dependency
 * injector then initializes the command before it is handed back, so both the synchronous and the
 * background paths of ReportBuilder receive initialized commands.
 */
using System;
using Replay.Core.Contracts.Reporting;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Reporting.Commands;

namespace Replay.Core.Implementation.Reporting
{
    /// <summary>
    /// Builds the command that makes the report a request asks for, by the kind of its settings.
    /// </summary>
    public class ReportCommandsFactory : IReportCommandsFactory
    {
        private readonly IDependencyInjector _dependencyInjector;

        public ReportCommandsFactory(IDependencyInjector dependencyInjector)
        {
            _dependencyInjector = dependencyInjector;
        }

        public IReportCommand CreateCommand(ReportDocumentRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            IReportCommand command;
            // All four casts run up front; the if-chain below then takes the first non-null one in
            // the order nostalgia, job summary, summary, repository, so a settings object that
            // matched more than one of these types would get the earliest.
            var nostalgiaSettings = request.ReportSettings as NostalgiaReportSettings;
            var jobSummarySettings = request.ReportSettings as JobSummaryReportSettings;
            var summarySettings = request.ReportSettings as SummaryReportSettings;
            var repositorySettings = request.ReportSettings as RepositoryReportSettings;
            if (nostalgiaSettings != null)
            {
                command = new NostalgiaReportCommand(nostalgiaSettings, request.DocumentFormat, request.StartTime, request.EndTime);
            }
            else if (jobSummarySettings != null)
            {
                command = new JobSummaryReportCommand(jobSummarySettings, request.DocumentFormat, request.StartTime, request.EndTime);
            }
            else if (summarySettings != null)
            {
                command = new SummaryReportCommand(summarySettings, request.DocumentFormat, request.StartTime, request.EndTime);
            }
            else if (repositorySettings != null)
            {
                // Repository reports take no start or end time from the request; only the format
                // and the settings reach the command.
                command = new RepositoryReportCommand(request.DocumentFormat, repositorySettings);
            }
            else
            {
                // Null settings and every unlisted settings type both end here, named in the
                // message as '(none)' or by the type's short name, e.g. "Reports of kind
                // 'FooSettings' are not supported."
                throw new NotSupportedException(string.Format("Reports of kind '{0}' are not supported.",
                    request.ReportSettings == null ? "(none)" : request.ReportSettings.GetType().Name));
            }
            // Every command is constructed with request data only; InitializeObject then runs on
            // it, whichever branch built it, before it is returned.
            _dependencyInjector.InitializeObject(command);
            return command;
        }
    }
}
