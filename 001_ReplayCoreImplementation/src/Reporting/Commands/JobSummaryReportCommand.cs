/*
 * Builds the job summary report for the agents chosen by group and agent id, within a start and
 * end time and filtered by job types. After dependency injection, Initialize resolves the
 * selection through AgentsReportsHelper into _agentsReportSupply. The base Execute flow then calls
 * GetReportData, which asks the summary reporting service for rows, and CreateReportDocument,
 * which pairs those rows with a description of the selection and with printing parameters.
 * Initialize must run before Execute because both steps read _agentsReportSupply.
 */
using System;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Reporting;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Reporting.Commands.Accessories;
using Replay.Core.Implementation.Reporting.SummaryReports;
using Replay.Localization.Base.Contracts;
using Replay.Reporting.Contracts;
using Replay.Reporting.Contracts.Parameters;
using Replay.Reporting.Contracts.SummaryReport;
using Replay.Reporting.Implementation;
using Replay.Common.WhiteLabeling.Contracts;
using System.Linq;

namespace Replay.Core.Implementation.Reporting.Commands
{
    public class JobSummaryReportCommand : StraightReportCommand<ReportData<JobSummaryReportItem>>
    {
        private readonly JobSummaryReportSettings _reportSettings;
        private readonly DateTime _startTime;
        private readonly DateTime _endTime;
        /// <summary>
        /// Set only by Initialize and null until then.
        /// </summary>
        private AgentsReportSupply _agentsReportSupply;

        public JobSummaryReportCommand(JobSummaryReportSettings reportSettings, ReportFormat reportFormat, DateTime startTime, DateTime endTime)
            : base(reportFormat)
        {
            _reportSettings = reportSettings;
            _startTime = startTime;
            _endTime = endTime;
        }

        [ExternalDependency]
        public ISummaryReportingService SummaryReportingService { get; set; }

        [ExternalDependency]
        public IAgentsReportsHelper AgentsReportsHelper { get; set; }

        [ExternalDependency]
        public IWhiteLabelingService WhiteLabelingService { get; set; }

        protected override string DescriptionForLogging
        {
            // This fixed text goes into the debug line written when Execute starts.
            get { return "Job summary report"; }
        }

        [InitializationMethod]
        public void Initialize()
        {
            // DependencyInjector sets the [ExternalDependency] properties before it invokes the
            // [InitializationMethod], so AgentsReportsHelper is available here.
            _agentsReportSupply = AgentsReportsHelper.ComposeReportParameters(
                _reportSettings.LabelIds,
                _reportSettings.AgentIds);

        }

        protected override ReportData<JobSummaryReportItem> GetReportData()
        {
            // The supply's IsRequestToMongoDbNeeded is forwarded as composed. It is false when the
            // selected groups yield no agent ids at all.
            var request = new JobSummaryReportRequest
            {
                AgentIds = new GuidCollection(_agentsReportSupply.AllAgentIds.ToList()),
                JobTypes = _reportSettings.JobTypes,
                StartTime = _startTime,
                EndTime = _endTime,
                IsRequestToMongoDbNeeded = _agentsReportSupply.IsRequestToMongoDbNeeded
            };

            return new ReportData<JobSummaryReportItem>(SummaryReportingService.GetJobSummaryReport(request));
        }

        protected override ReportDocument CreateReportDocument(ReportData<JobSummaryReportItem> reportData)
        {
            var reportDataDescription = ComposeReportDataDescription();
            var reportParameters = ComposePrintingParameters();
            return ReportDocumentBuilder.CreateJobSummaryReport(reportData, reportDataDescription, reportParameters);
        }

        private JobSummaryReportDataDescription ComposeReportDataDescription()
        {
            // Job types are shown as localized strings with white-labeling placeholder
            // replacements applied. MachineIndependent stays null when neither groups nor agents
            // were selected.
            var dataDescription = new JobSummaryReportDataDescription
            {
                AgentNames = _agentsReportSupply.AllAgentsNames,
                Labels = _agentsReportSupply.AgentsGroupsNames,
                JobTypes =
                    _reportSettings.JobTypes.Select(x => x.ToLocalizedString(WhiteLabelingService.PlaceholdersReplacements)),
                MachineIndependent = _agentsReportSupply.ContainsMachineIndependent,
                StartTime = _startTime,
                EndTime = _endTime
            };

            return dataDescription;
        }
    }
}
