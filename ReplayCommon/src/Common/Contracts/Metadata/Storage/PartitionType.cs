using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// The kind of a partition, as the restore and the partitioning of a target disk tell them
    /// apart.
    /// </summary>
    [DataContract(Name = "partitionType", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum PartitionType
    {
        [EnumMember] UnknownPartition,
        [EnumMember] Hidden,
        [EnumMember] EfiSystem,
        [EnumMember] Esp,
        [EnumMember] Msr,
        [EnumMember] PartitionMsftReserved,
        [EnumMember] PartitionStorageSpaces,
        [EnumMember] Swap
    }
}
