using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Physical.StorageMetadata
{
    [DataContract(Name = "storageComponentDisplayStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum StorageComponentDisplayStatus
    {
        [EnumMember]
        Unknown,

        [EnumMember]
        Healthy,

        [EnumMember]
        Degraded,

        [EnumMember]
        Rebuilding,

        [EnumMember]
        Syncing,

        [EnumMember]
        Failed
    }
}
