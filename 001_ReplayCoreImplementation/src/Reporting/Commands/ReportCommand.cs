/*
 * Supplies the shared frame for report commands: a per-instance id, logging, and printing
 * parameters. Execute wraps report creation in a logging context tagged with the id and writes a
 * debug line with the subclass description. It then delegates to CreateReport, which subclasses
 * implement. ComposePrintingParameters combines the requested format with the page layout and font
 * read from the reports configuration service.
 */
using System;
using System.Globalization;
using Replay.Core.Contracts.Reporting.Configuring;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Reporting.Configuring;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.Reporting.Contracts;
using Replay.Reporting.Contracts.Parameters;
using Replay.Reporting.Implementation;

namespace Replay.Core.Implementation.Reporting.Commands
{
    /// <summary>
    /// Provides basic implementations for ReportCommand.
    /// </summary>
    public abstract class ReportCommand : IReportCommand
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly ReportFormat _reportFormat;

        /// <summary>
        /// The id is generated once per instance, so every log line from one Execute call can be
        /// tied to the same report.
        /// </summary>
        private readonly Guid _id = Guid.NewGuid();

        protected abstract string DescriptionForLogging { get; }

        protected ReportCommand(ReportFormat reportFormat)
        {
            _reportFormat = reportFormat;
        }

        [ExternalDependency]
        public IReportsConfigurationService ReportsConfigurationService { get; set; }

        [ExternalDependency]
        public IReportDocumentBuilder ReportDocumentBuilder { get; set; }

        public Guid Id
        {
            get { return _id; }
        }

        protected static ILogger Logger
        {
            get { return _logger; }
        }

        protected ReportFormat ReportFormat
        {
            get { return _reportFormat; }
        }

        public ReportDocument Execute()
        {
            string logString = string.Format(CultureInfo.InvariantCulture, "Report id: {0}",_id);
            // The pushed context is removed when the using block ends, including when CreateReport
            // throws.
            using (NDLC.Push(logString))
            {
                Logger.Debug("Starting report creation. {0}", DescriptionForLogging);

                return CreateReport();
            }
        }

        protected abstract ReportDocument CreateReport();

        protected PrintingParameters ComposePrintingParameters()
        {
            // Layout and font are read from configuration on each call, so changes apply to the
            // next report built.
            PageLayoutConfiguration pageLayoutConfiguration = ReportsConfigurationService.PageLayout.Get();

            return new PrintingParameters
            {
                ReportFormat = ReportFormat,
                PaperKind = pageLayoutConfiguration.PaperKind,
                PageOrientation = pageLayoutConfiguration.PageOrientation,
                Font = ReportsConfigurationService.Font.Get()
            };
        }
    }
}
