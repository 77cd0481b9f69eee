/*
 * A place inside a cloud account: the account's AccountId, its cloud type, a container name and a
 * path. It holds no credentials; those belong to the CloudAccount with the same AccountId.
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
    [DataContract(Name = "cloudLocation", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CloudLocation
    {
        [DataMember(Name = "accountId")]
        public Guid AccountId { get; set; }

        [DataMember(Name = "cloudType")]
        public CloudType CloudType { get; set; }

        [DataMember(Name = "containerName")]
        public string ContainerName { get; set; }

        [DataMember(Name = "path")]
        public string Path { get; set; }
    }
}
