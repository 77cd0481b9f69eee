/*
 * Picks the product's names once, at construction: the stored "WhiteLabeling" setting when the
 * configuration service returns one, else a built-in set. From those names it builds the map of
 * "{Name}" placeholders to names. Both are kept for the life of the service and handed out as the
 * same objects each time.
 */
using System.Collections.Generic;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Common.WhiteLabeling
{
    /// <summary>
    /// The names the product shows, read from the setting "WhiteLabeling" where it is stored, else plain defaults.
    /// </summary>
    public class WhiteLabelingService : IWhiteLabelingService
    {
        private const string SettingName = "WhiteLabeling";

        private readonly WhiteLabelingInfo _info;
        private readonly IDictionary<string, string> _placeholdersReplacements;

        public WhiteLabelingService(IConfigurationService configurationService)
        {
            // A stored setting is used whole: no default fills a name it lacks, so such a name
            // stays null here and in the placeholder map.
            _info = configurationService.ReadSingleSettingOrDefault<WhiteLabelingInfo>(SettingName) ?? CreateDefault();
            // The map copies the seven display names at this moment, so setting a property on the
            // returned WhiteLabelingInfo later does not change it.
            _placeholdersReplacements = new Dictionary<string, string>
            {
                { "{ProductName}", _info.ProductName },
                { "{ShortProductName}", _info.ShortProductName },
                { "{CompanyName}", _info.CompanyName },
                { "{ShortCompanyName}", _info.ShortCompanyName },
                { "{CoreProductName}", _info.CoreProductName },
                { "{AgentProductName}", _info.AgentProductName },
                { "{AgentProductNamePlural}", _info.AgentProductNamePlural }
            };
        }

        public WhiteLabelingInfo WhiteLabelingInfo
        {
            get { return _info; }
        }

        public IDictionary<string, string> PlaceholdersReplacements
        {
            get { return _placeholdersReplacements; }
        }

        /// <summary>
        /// The short company, core and agent names come from WhiteLabelStrings, so these defaults
        /// match the names fixed at build time; the two web addresses default to empty.
        /// </summary>
        private static WhiteLabelingInfo CreateDefault()
        {
            return new WhiteLabelingInfo
            {
                ProductName = "Backup and Recovery",
                ShortProductName = "Recovery",
                CompanyName = "Backup and Recovery",
                ShortCompanyName = WhiteLabelStrings.ShortCompanyName,
                CoreProductName = WhiteLabelStrings.CoreProductName,
                AgentProductName = WhiteLabelStrings.AgentProductName,
                AgentProductNamePlural = "Agents",
                AgentServiceName = "RecoveryAgent",
                AgentServiceNameLinux = "recoveryagent",
                AgentPackageNameLinux = "recovery-agent",
                MonoPackageNameLinux = "recovery-mono",
                ConfigurationUtilityNameLinux = "recovery-config",
                SoftwareRepositoryNameLinux = "recovery-repository",
                BucketWebAddress = string.Empty,
                LinuxBucketWebAddress = string.Empty
            };
        }
    }
}
