/*
 * Applies a trial license to the appliance: the provider factory supplies a provider, the provider
 * returns the license content, and the license service's ChangeGroupKey applies it and returns its
 * response. A phone-home client is created once at construction and closed on explicit disposal if
 * it is still open. The finalizer calls Dispose(false), which skips closing the client.
 */
namespace Replay.Core.Implementation.Appliance
{
    using Replay.Core.Contracts.Appliance;
    using Replay.Core.Contracts.Licensing;
    using Replay.Core.Implementation.Appliance.License;
    using Replay.Core.Implementation.Licensing;
    using Replay.Logging;
    using Replay.ServiceHost.Implementation.Services;
    using System.ServiceModel;

    public class ApplianceLicenseService : BaseService, IApplianceLicenseService
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly ILicenseService _licenseService;
        private readonly IApplianceTrialLicenseProviderFactory _applianceTrialLicenseProviderFactory;
        private readonly IPhoneHomeClient _phoneHomeClient;

        public ApplianceLicenseService(ILicenseService licenseService, IApplianceTrialLicenseProviderFactory applianceTrialLicenseProviderFactory, IPhoneHomeClientFactory phoneHomeClientFactory)
        {
            _licenseService = licenseService;
            _applianceTrialLicenseProviderFactory = applianceTrialLicenseProviderFactory;
            // The client comes from the factory once per service instance and is not used by the
            // shown methods apart from being closed on dispose.
            _phoneHomeClient = phoneHomeClientFactory.Create();
        }

        ~ApplianceLicenseService()
        {
            // Runs with disposing false, so the phone-home client is left untouched during
            // finalization.
            this.Dispose(false);
        }

        public ChangeGroupKeyResponse ApplyTrialApplianceLicense()
        {
            _logger.Debug("Applying trial license");
            IApplianceTrialLicenseProvider applianceTrialLicenseProvider = _applianceTrialLicenseProviderFactory.GetApplianceTrialLicenseProvider();
            string licenseContent = applianceTrialLicenseProvider.GetApplianceTrialLicense();
            // Any exception from the provider or from ChangeGroupKey propagates to the caller, and
            // the success message below is not logged.
            ChangeGroupKeyResponse changeGroupKeyResponse = _licenseService.ChangeGroupKey(licenseContent);
            _logger.Debug("Trial license applied successfully");
            return changeGroupKeyResponse;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                // Close is called only in the Opened state; a client in any other state is left as
                // it is.
                if (_phoneHomeClient.State == CommunicationState.Opened)
                {
                    _phoneHomeClient.Close();
                }
            }
        }
    }
}
