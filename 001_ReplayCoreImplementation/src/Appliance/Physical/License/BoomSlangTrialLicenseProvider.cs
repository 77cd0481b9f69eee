using System;
using Replay.Common.Contracts.Appliance.Physical.StorageMetadata;
using Replay.Core.Implementation.Appliance.License;

namespace Replay.Core.Implementation.Appliance.Physical.License
{
    /// <summary>
    /// Trial licence of the BoomSlang model. No trial licence is held for this model here, so none is given:
    /// the appliance is licensed through the licence portal.
    /// </summary>
    public sealed class BoomSlangTrialLicenseProvider : ApplianceTrialLicenseProviderBase
    {
        private readonly IPhysicalApplianceMetadataService _applianceMetadataService;

        public BoomSlangTrialLicenseProvider(IPhysicalApplianceMetadataService applianceMetadataService)
        {
            _applianceMetadataService = applianceMetadataService;
        }

        public override string GetApplianceTrialLicense()
        {
            Logger.Warn("Trial License: no trial license is available for a BoomSlang Appliance");
            throw new InvalidOperationException(ApplianceLocalization.NoTrialLicenseAvailableApplianceModelNotSupported);
        }
    }
}
