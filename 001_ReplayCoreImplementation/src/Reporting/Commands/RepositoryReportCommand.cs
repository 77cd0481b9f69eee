/*
 * Builds the repository report from its settings alone, with no agent selection. GetReportData
 * asks the summary reporting service for repository data and passes DateTime.MinValue for both
 * time arguments. CreateReportDocument then adds repository names and printing parameters before
 * handing off to the document builder.
 */
using System;
using System.Linq;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Reporting;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Reporting.SummaryReports;
using Replay.Reporting.Contracts;
using Replay.Reporting.Contracts.Parameters;
using Replay.Reporting.Contracts.SummaryReport;

namespace Replay.Core.Implementation.Reporting.Commands
{
    public class RepositoryReportCommand : StraightReportCommand<RepositoryReport>
    {
        private readonly RepositoryReportSettings _reportSettings;

        public RepositoryReportCommand(ReportFormat reportFormat, RepositoryReportSettings reportSettings)
            : base(reportFormat)
        {
            _reportSettings = reportSettings;
        }

        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        [ExternalDependency]
        public ISummaryReportingService SummaryReportingService { get; set; }

        protected override string DescriptionForLogging
        {
            // The settings object's own ToString text is used in the debug line written when
            // Execute starts.
            get { return _reportSettings.ToString(); }
        }

        protected override RepositoryReport GetReportData()
        {
            return SummaryReportingService.GetRepositoryReportData(_reportSettings, DateTime.MinValue, DateTime.MinValue);
        }

        protected override ReportDocument CreateReportDocument(RepositoryReport reportData)
        {
            RepositoryReportDataDescription reportDataDescription = ComposeReportDataDescription();
            var reportParameters = ComposePrintingParameters();
            return ReportDocumentBuilder.CreateRepositoryReport(reportData, reportDataDescription, reportParameters);
        }

        private RepositoryReportDataDescription ComposeReportDataDescription()
        {
            // The names query is deferred and runs against the provider's current repositories
            // each time it is enumerated. Ids with no matching repository are skipped. Names come
            // out in the provider's order, not in the order of RepositoryIds.
            var dataDescription = new RepositoryReportDataDescription
            {
                RepositoryNames = from r in RepositoriesProvider.AllRepositories.Values
                                  where _reportSettings.RepositoryIds.Contains(r.Id)
                                  select r.Name
            };

            return dataDescription;
        }
    }
}
