/*
 * Resolves the DRaaS address. It takes the DRaaSHostAddress app setting when that is set, and
 * otherwise asks a remote on-premise-apps service for the URL tied to this core's id.
 */
using Cloud.Common.Communication.Wcf;
using Cloud.Common.Contracts.OnPremiseApps;
using Replay.Common.Contracts.ApplicationId;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Settings;
using Replay.Common.Implementation.Cloud;
using Replay.Core.Contracts.CloudCommunication;
using System;
using System.Threading;

namespace Replay.Core.Implementation.Cloud
{
    public class DRaaSInformationProvider : IDRaaSInformationProvider
    {
        private readonly IApplicationIdService _applicationIdService;
        private readonly Lazy<IOnPremiseAppsService> _service;
        private readonly string _draasAddress;

        public DRaaSInformationProvider(IApplicationIdService applicationIdService,
            IApplicationConfigService configService,
            ICloudChannelFactory<IOnPremiseAppsService> channelFactory,
            ICloudCertificateService cloudCertificateService)
        {
            _applicationIdService = applicationIdService;
            _draasAddress = configService.GetValueFromAppSettings("DRaaSHostAddress");
            // The remote channel is only prepared when no address is configured. Otherwise
            // _service stays null and is never read, because GetDRaaSAddress returns the setting
            // first. PublicationOnly means a failed channel creation is not cached, so the next
            // call retries it.
            if (string.IsNullOrEmpty(_draasAddress))
            {
                _service = new Lazy<IOnPremiseAppsService>(() => channelFactory.CreateChannel(cloudCertificateService.GetCloudCertificate(CancellationToken.None)), LazyThreadSafetyMode.PublicationOnly);
            }
        }

        public string GetDRaaSAddress()
        {
            try
            {
                return !string.IsNullOrEmpty(_draasAddress) ? _draasAddress : _service.Value.GetDRaaSUrl(_applicationIdService.CoreId);
            }
            catch (Exception e)
            {
                // Any failure, including certificate or channel creation, is rethrown as
                // InvalidOperationException with the original exception as the inner exception.
                throw new InvalidOperationException(CoreCloudLocalization.CannotResolveDraasAddress, e);
            }
        }
    }
}
