/*
 * Serves the selectable Azure and Rackspace region lists from the configuration section named
 * CloudRegions, which the ConfigurableService base manages. CreateDefaultConfiguration supplies
 * the built-in lists the base uses as that section's default. Both getters read
 * CurrentConfiguration on every call, so they return whatever configuration the base currently
 * holds.
 */
using Replay.Common.Contracts.Cloud.Rackspace;
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Replay.Common.Implementation.Cloud;
using Replay.Core.Contracts.Cloud;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Cloud
{
    public class CloudRegionsProvider : ConfigurableService<CloudRegionsConfiguration>, ICloudRegionsProvider
    {
        private const string RegionsConfigurationName = "CloudRegions";

        public CloudRegionsProvider(IConfigurationService configurationService)
            : base(configurationService, RegionsConfigurationName, true)
        {
        }

        public RackspaceRegionsCollection GetRackspaceRegions()
        {
            return CurrentConfiguration.RackspaceRegions;
        }

        public AzureRegionsCollection GetAzureRegions()
        {
            return CurrentConfiguration.AzureRegions;
        }

        protected override CloudRegionsConfiguration CreateDefaultConfiguration()
        {
            return new CloudRegionsConfiguration
                {
                    AzureRegions = CreateDefaultrAzureRegionsCollection(),
                    RackspaceRegions = CreateDefaultRackspaceRegionsCollection()
                };
        }

        /// <summary>
        /// Does nothing on a configuration change, because no state here is derived from the
        /// configuration and the getters read CurrentConfiguration directly.
        /// </summary>
        protected override void ApplyConfiguration(CloudRegionsConfiguration oldConfiguration, CloudRegionsConfiguration newConfiguration)
        {
        }

        /// <summary>
        /// Builds the four default Azure regions, each pairing a localized display name with the
        /// storage endpoint suffix for that Azure cloud.
        /// </summary>
        private static AzureRegionsCollection CreateDefaultrAzureRegionsCollection()
        {
            var azureRegions = new AzureRegionsCollection
                {
                    new AzureRegion(CoreCloudLocalization.AzureRegion_Global, "core.windows.net"),
                    new AzureRegion(CoreCloudLocalization.AzureRegion_Germany, "core.cloudapi.de"),
                    new AzureRegion(CoreCloudLocalization.AzureRegion_China, "core.chinacloudapi.cn"),
                    new AzureRegion(CoreCloudLocalization.AzureRegion_Government, "core.usgovcloudapi.net"),
                };
            return azureRegions;
        }

        /// <summary>
        /// Builds the six default Rackspace regions. Each display name embeds the three-letter
        /// region code that is also passed as the second argument.
        /// </summary>
        private static RackspaceRegionsCollection CreateDefaultRackspaceRegionsCollection()
        {
            var rackspaceRegions = new RackspaceRegionsCollection
                {
                    new RackspaceRegion("Chicago (ORD)", "ORD"),
                    new RackspaceRegion("Dallas (DFW)", "DFW"),
                    new RackspaceRegion("Northern Virginia (IAD)", "IAD"),
                    new RackspaceRegion("London (LON)", "LON"),
                    new RackspaceRegion("Hong Kong (HKG)", "HKG"),
                    new RackspaceRegion("Sydney (SYD)", "SYD"),
                };
            return rackspaceRegions;
        }
    }
}
