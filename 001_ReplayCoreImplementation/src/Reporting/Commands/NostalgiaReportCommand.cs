/*
 * Builds the Nostalgia report by combining a core summary request for the selected agents with a
 * filter for job records on the chosen cores. Initialize resolves group and agent ids into
 * _agentsReportSupply once dependencies are injected. GetReportData then builds both requests over
 * the same time window and passes them together to the summary reporting service.
 * CreateReportDocument adds a description of cores, agents and groups, plus printing parameters.
 * Execute needs Initialize to have run first.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Reporting;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Reporting.Commands.Accessories;
using Replay.Core.Implementation.Reporting.SummaryReports;
using Replay.Reporting.Contracts;
using Replay.Reporting.Contracts.Parameters;
using Replay.Reporting.Contracts.SummaryReport;
using Replay.Reporting.Implementation;
using SummaryReportRequest = Replay.Reporting.Contracts.SummaryReport.SummaryReportRequest;

namespace Replay.Core.Implementation.Reporting.Commands
{
    public class NostalgiaReportCommand : StraightReportCommand<ReportData<NostalgiaReportItem>>
    {
        private readonly NostalgiaReportSettings _reportSettings;
        private readonly DateTime _startTime;
        private readonly DateTime _endTime;
        private AgentsReportSupply _agentsReportSupply;

        public NostalgiaReportCommand(NostalgiaReportSettings reportSettings, ReportFormat reportFormat, DateTime startTime, DateTime endTime)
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

        protected override string DescriptionForLogging
        {
            // The settings object's own ToString text is used in the debug line written when
            // Execute starts.
            get { return _reportSettings.ToString(); }
        }

        [InitializationMethod]
        public void Initialize()
        {
            // This is the same composition as the other summary commands, with label ids passed as
            // the group ids.
            _agentsReportSupply = AgentsReportsHelper.ComposeReportParameters(
                _reportSettings.LabelIds,
                _reportSettings.AgentIds);
        }

        protected override ReportData<NostalgiaReportItem> GetReportData()
        {
            // The summary part carries only the agent ids and the report window.
            var nostalgiaRequest = new SummaryReportRequest
            {
                AgentIds = new Collection<Guid>(_agentsReportSupply.AllAgentIds.ToList()),
                StartTime = _startTime,
                EndTime = _endTime
            };

            // The job filter narrows to the given cores and to jobs flagged as backup monitoring
            // or master configuration. It also requires the schedulable replication type and start
            // times inside the window, which reuses the summary request's bounds so both parts
            // cover the same period. Each ToList call builds its own new list of agent ids.
            var backupMonitoringPartRequest = new JobInfoFilterParameters
                {
                    CoreIds = _reportSettings.CoreIds,
                    JobKindFlags = BackgroundJobKindFlags.BackupMonitoringJob |
                                   BackgroundJobKindFlags.MasterConfigurationJob,
                    AgentsIds = _agentsReportSupply.AllAgentIds.ToList(),
                    JobTypes = new[] { BackgroundJobType.SchedulableReplicationJob },
                    MinStartTime = nostalgiaRequest.StartTime,
                    MaxStartTime = nostalgiaRequest.EndTime
                };

            return
                new ReportData<NostalgiaReportItem>(
                    SummaryReportingService.GetCoreNostalgiaSummaryReportData(nostalgiaRequest,
                                                                              backupMonitoringPartRequest));
        }

        protected override ReportDocument CreateReportDocument(ReportData<NostalgiaReportItem> reportData)
        {
            var reportDataDescription = ComposeReportDataDescription();
            var reportParameters = ComposePrintingParameters();
            return ReportDocumentBuilder.CreateNostalgiaReport(reportData, reportDataDescription, reportParameters);
        }

        private SummaryReportDataDescription ComposeReportDataDescription()
        {
            var dataDescription = new SummaryReportDataDescription
            {
                CoreNames = _reportSettings.CoreIds.Select(c => c.ToString()).AsEnumerable(),
                AgentNames = _agentsReportSupply.AllAgentsNames,
                Labels = _agentsReportSupply.AgentsGroupsNames,
                StartTime = _startTime,
                EndTime = _endTime
            };

            return dataDescription;
        }
    }
}
