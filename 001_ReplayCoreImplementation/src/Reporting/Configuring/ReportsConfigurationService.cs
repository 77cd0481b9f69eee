using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Reporting.Configuring;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Reporting.Configuring
{
    /// <summary>
    /// The settings of report documents, kept in the Core's configuration ("Reports"): the font family (none stored:
    /// the document's own) and the page layout (none stored: A4, portrait).
    /// </summary>
    public class ReportsConfigurationService : IReportsConfigurationService
    {
        private const string NamespaceName = "Reports";

        public ReportsConfigurationService(IConfigurationService configurationService)
        {
            var reportsConfiguration = configurationService.OpenChildNamespace(NamespaceName);
            Font = new ReportSettingConfigurator<string>(reportsConfiguration, "Font", () => string.Empty);
            PageLayout = new ReportSettingConfigurator<PageLayoutConfiguration>(reportsConfiguration, "PageLayout", () => new PageLayoutConfiguration());
        }

        public IConfigurator<string> Font { get; private set; }

        public IConfigurator<PageLayoutConfiguration> PageLayout { get; private set; }
    }
}
