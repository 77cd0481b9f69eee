/*
 * Supplies a fixed trial license string by overriding the base provider's trial-license method.
 */
using Replay.Core.Implementation.Appliance.License;

namespace Replay.Core.Implementation.Appliance.Physical.License
{
    public sealed class JavelinTrialLicenseProvider : ApplianceTrialLicenseProviderBase
    {
        public const string JavelinTrialLicense = "TRIAL_LICENSE_PLACEHOLDER";

        public override string GetApplianceTrialLicense()
        {
            Logger.Debug("Trial License: Running on a DL4000 Appliance");
            // Each call logs once, then returns the same public constant.
            return JavelinTrialLicense;
        }
    }
}
