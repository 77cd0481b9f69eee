/*
 * Creates channels for a cloud service contract, taking the host address either from an
 * application setting or from a DRaaS information provider.
 */
namespace Replay.Core.Implementation.Cloud
{
    using global::Cloud.Common.Communication.Wcf;
    using global::Cloud.Common.Contracts.Common;
    using Replay.Common.Contracts.Settings;
    using System;

    public class CoreServiceCloudChannelFactory<TCloudService> : CloudChannelFactory<TCloudService> where TCloudService : class, ICloudService
    {
        #region Constructors

        /// <summary>
        /// The address is read once, when the factory is built.
        /// </summary>
        public CoreServiceCloudChannelFactory(IApplicationConfigService configService, string hostAddressConfigName)
            :base(configService.GetValueFromAppSettings(hostAddressConfigName))
        {

        }

        /// <summary>
        /// Passes the provider's method as a delegate, so the base gets the address when it invokes
        /// it, not now.
        /// </summary>
        public CoreServiceCloudChannelFactory(IDRaaSInformationProvider informationProvider)
            : base(new Func<string>(informationProvider.GetDRaaSAddress))
        {

        }

        #endregion
    }
}
