using System;
using Replay.Core.Implementation.Appliance.License;

namespace Replay.Core.Implementation.Appliance.Physical.License
{
    /// <summary>
    /// Trial licence of the Copperhead model. No trial licence is held for this model here, so none is given:
    /// the appliance is licensed through the licence portal.
    /// </summary>
    public sealed class CopperheadTrialLicenseProvider : ApplianceTrialLicenseProviderBase
    {
        public override string GetApplianceTrialLicense()
        {
            Logger.Warn("Trial License: no trial license is available for a Copperhead Appliance");
            throw new InvalidOperationException(ApplianceLocalization.NoTrialLicenseAvailableApplianceModelNotSupported);
        }
    }
}
