using Replay.Core.Contracts.Configuring;

namespace Replay.Core.Contracts.Reporting.Configuring
{
    /// <summary>
    /// The settings of report documents: the font family and the page layout.
    /// </summary>
    public interface IReportsConfigurationService
    {
        IConfigurator<string> Font { get; }

        IConfigurator<PageLayoutConfiguration> PageLayout { get; }
    }
}
