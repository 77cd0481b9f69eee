/*
 * Base class for trial license providers: it gives each subclass a logger for the current class,
 * and each subclass must supply the trial license string.
 */
using Replay.Logging;

namespace Replay.Core.Implementation.Appliance.License
{
    public abstract class ApplianceTrialLicenseProviderBase : IApplianceTrialLicenseProvider
    {
        protected ApplianceTrialLicenseProviderBase()
        {
            Logger = LoggerFactory.Instance.GetCurrentClassLogger();
        }

        protected ILogger Logger { get; private set; }

        public abstract string GetApplianceTrialLicense();
    }
}
