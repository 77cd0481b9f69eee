/*
 * Carries, as a serializable data contract, what decides whether a machine's agent can be
 * upgraded: the installed products, the installed, newest available and oldest supported versions,
 * and four yes/no checks. Nothing here computes them, so whoever builds the object sets each
 * value.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.System;

namespace Replay.Core.Contracts.PushInstall
{
    /// <summary>
    /// Whether and to what the agent on a machine can be upgraded.
    /// </summary>
    [DataContract(Name = "upgradePreconditions", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class UpgradePreconditions
    {
        /// <summary>
        /// No constructor sets this, so it stays null until assigned.
        /// </summary>
        [DataMember(Name = "installedProducts")]
        public IEnumerable<ProductInfo> InstalledProducts { get; set; }

        [DataMember(Name = "installedProductVersion")]
        public Version InstalledProductVersion { get; set; }

        [DataMember(Name = "latestAvailableProductVersion")]
        public Version LatestAvailableProductVersion { get; set; }

        [DataMember(Name = "oldestSupportedAgentVersion")]
        public Version OldestSupportedAgentVersion { get; set; }

        [DataMember(Name = "isOperatingSystemSupported")]
        public bool IsOperatingSystemSupported { get; set; }

        [DataMember(Name = "isUpgradeAvailable")]
        public bool IsUpgradeAvailable { get; set; }

        /// <summary>
        /// Like the other flags, this is false when left unset.
        /// </summary>
        [DataMember(Name = "isUninstallRequired")]
        public bool IsUninstallRequired { get; set; }

        [DataMember(Name = "hasUpgradePermissions")]
        public bool HasUpgradePermissions { get; set; }
    }
}
