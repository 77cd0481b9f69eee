using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.Extensions;

namespace Replay.Core.Contracts.Licensing
{
    /// <summary>
    /// The stored licence state of the Core: its group key and what the licence portal last told
    /// it. A new configuration holds no key, so the Core is unlicensed until a key is validated.
    /// </summary>
    [DataContract(Name = "licenseConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class LicenseConfiguration
    {
        public LicenseConfiguration()
        {
            PrivacyPolicy = PrivacyPolicy.NotAccepted;
            IsPhoneHomeEnabled = true;
            LastContactTimestamp = DateTime.MinValue.ToString("o", CultureInfo.InvariantCulture);
            MappedProtectedAgentIds = new Dictionary<Guid, Guid>();
            MappedReplicatedAgentIds = new Dictionary<string, Guid>();
            MappedMasterCoreIds = new Dictionary<Guid, Guid>();
            DuplicatedAgentsMap = new Dictionary<Guid, Guid>();
        }

        /// <summary>Gets or sets the group key (licence) of the Core; null when none is given.</summary>
        [DataMember(Name = "groupKey")]
        public string GroupKey { get; set; }

        /// <summary>Gets or sets whether the portal accepted the group key at the last contact.</summary>
        [DataMember(Name = "isGroupKeyValidated")]
        public bool IsGroupKeyValidated { get; set; }

        /// <summary>Gets or sets the id of the licence group the portal reported.</summary>
        [DataMember(Name = "groupId")]
        public Guid GroupId { get; set; }

        [DataMember(Name = "privacyPolicy")]
        public PrivacyPolicy PrivacyPolicy { get; set; }

        [DataMember(Name = "isPhoneHomeEnabled")]
        public bool IsPhoneHomeEnabled { get; set; }

        /// <summary>Gets or sets the time of the last successful contact with the portal (round-trip format, UTC).</summary>
        [DataMember(Name = "lastContactTimestamp")]
        public string LastContactTimestamp { get; set; }

        /// <summary>Gets or sets the outcome of the last contact with the portal.</summary>
        [DataMember(Name = "lastPhoneHomeResult")]
        public PhoneHomeSessionResult LastPhoneHomeResult { get; set; }

        /// <summary>Gets or sets the expiry of the licence the portal reported; null when it has none.</summary>
        [DataMember(Name = "licenseExpirationDate")]
        public DateTime? LicenseExpirationDate { get; set; }

        /// <summary>Gets or sets the extended metadata the portal asked for.</summary>
        [DataMember(Name = "requiredMetadata")]
        public ExtendedMetadataTypes RequiredMetadata { get; set; }

        /// <summary>Gets or sets the id the portal knows this Core under; Guid.Empty when it uses the Core id.</summary>
        [DataMember(Name = "mappedCoreGuid")]
        public Guid MappedCoreGuid { get; set; }

        [DataMember(Name = "mappedProtectedAgentIds")]
        public Dictionary<Guid, Guid> MappedProtectedAgentIds { get; set; }

        /// <summary>Gets or sets the ids of replicated agents, keyed "masterCoreId/agentId".</summary>
        [DataMember(Name = "mappedReplicatedAgentIds")]
        public Dictionary<string, Guid> MappedReplicatedAgentIds { get; set; }

        [DataMember(Name = "mappedMasterCoreIds")]
        public Dictionary<Guid, Guid> MappedMasterCoreIds { get; set; }

        /// <summary>Gets or sets the agents the portal reported as duplicated, each with its new id.</summary>
        [DataMember(Name = "duplicatedAgentsMap")]
        public Dictionary<Guid, Guid> DuplicatedAgentsMap { get; set; }

        /// <summary>The id the portal knows a protected agent under (its own id when not mapped).</summary>
        public Guid GetMappedProtectedAgentId(Guid agentId)
        {
            Guid mapped;
            return MappedProtectedAgentIds != null && MappedProtectedAgentIds.TryGetValue(agentId, out mapped) ? mapped : agentId;
        }

        /// <summary>The id the portal knows a replicated agent under (its own id when not mapped).</summary>
        public Guid GetMappedReplicatedAgentId(Guid masterCoreId, Guid agentId)
        {
            Guid mapped;
            return MappedReplicatedAgentIds != null && MappedReplicatedAgentIds.TryGetValue(GetReplicatedAgentKey(masterCoreId, agentId), out mapped) ? mapped : agentId;
        }

        /// <summary>The id the portal knows a master Core under (its own id when not mapped).</summary>
        public Guid GetMappedMasterCoreId(Guid masterCoreId)
        {
            Guid mapped;
            return MappedMasterCoreIds != null && MappedMasterCoreIds.TryGetValue(masterCoreId, out mapped) ? mapped : masterCoreId;
        }

        public static string GetReplicatedAgentKey(Guid masterCoreId, Guid agentId)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}/{1}", masterCoreId, agentId);
        }
    }
}
