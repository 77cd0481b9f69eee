/*
 * One stored cloud account: its Guid id, display name, cloud type, credentials and metadata. It is
 * marked both Serializable and DataContract, so it supports binary and data contract
 * serialization. CloudServiceConfiguration finds accounts by AccountId.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Cloud.Metadata;

namespace Replay.Core.Contracts.Cloud
{
    [Serializable]
    [DataContract(Name = "cloudAccount", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CloudAccount
    {
        [DataMember(Name = "accountId")]
        public Guid AccountId { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "cloudType")]
        public CloudType CloudType { get; set; }

        [DataMember(Name = "credentials")]
        public CloudCredentials Credentials { get; set; }

        [DataMember(Name = "accountMetadata")]
        public AccountMetadata AccountMetadata { get; set; }
    }
}
