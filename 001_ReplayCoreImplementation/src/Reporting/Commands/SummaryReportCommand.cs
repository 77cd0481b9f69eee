/*
 * Builds the core summary report for agents chosen by group and agent id, within a start and end
 * time. DependencyInjector calls Initialize after the service properties are set, and Initialize
 * turns the selection into _agentsReportSupply. GetReportData sends those agent ids and the time
 * window to the summary reporting service. CreateReportDocument joins the rows with a description
 * of agents, groups and period, plus printing parameters. Initialize has to run before Execute
 * because both steps read the composed supply.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Core.Contracts.Reporting;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Reporting.Commands.Accessories;
using Replay.Core.Implementation.Reporting.SummaryReports;
using Replay.Localization.Base.Contracts;
using Replay.Reporting.Contracts;
using Replay.Reporting.Contracts.Parameters;
using Replay.Reporting.Contracts.SummaryReport;
using Replay.Reporting.Implementation;

namespace Replay.Core.Implementation.Reporting.Commands
{
    public class SummaryReportCommand : StraightReportCommand<ReportData<SummaryReportItem>>
    {
        private readonly SummaryReportSettings _reportSettings;
        private readonly DateTime _startTime;
        private readonly DateTime _endTime;
        private AgentsReportSupply _agentsReportSupply;

        public SummaryReportCommand(SummaryReportSettings reportSettings, ReportFormat reportFormat, DateTime startTime, DateTime endTime)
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
            get { return _reportSettings.ToString(); }
        }

        [InitializationMethod]
        public void Initialize()
        {
            // An empty selection yields an empty id list, so the later request then carries no
            // agent ids.
            _agentsReportSupply = AgentsReportsHelper.ComposeReportParameters(
                _reportSettings.LabelIds,
                _reportSettings.AgentIds);
        }

        protected override ReportData<SummaryReportItem> GetReportData()
        {
            // AgentIds is a new collection built from a fresh list, so the request does not share
            // the supply's collection.
            var request = new Replay.Reporting.Contracts.SummaryReport.SummaryReportRequest
                {
                    AgentIds = new Collection<Guid>(_agentsReportSupply.AllAgentIds.ToList()),
                    StartTime = _startTime,
                    EndTime = _endTime
                };

            return new ReportData<SummaryReportItem>(SummaryReportingService.GetCoreSummaryReportData(request));
        }

        protected override ReportDocument CreateReportDocument(ReportData<SummaryReportItem> reportData)
        {
            var reportDataDescription = ComposeReportDataDescription();
            var reportParameters = ComposePrintingParameters();
            return ReportDocumentBuilder.CreateSummaryReport(reportData, reportDataDescription, reportParameters);
        }

        private SummaryReportDataDescription ComposeReportDataDescription()
        {
            // AgentNames and Labels are deferred sequences from the helper, evaluated only when
            // they are enumerated.
            var dataDescription = new SummaryReportDataDescription
            {
                AgentNames = _agentsReportSupply.AllAgentsNames,
                Labels = _agentsReportSupply.AgentsGroupsNames,
                StartTime = _startTime,
                EndTime = _endTime
            };

            return dataDescription;
        }

    }
}
