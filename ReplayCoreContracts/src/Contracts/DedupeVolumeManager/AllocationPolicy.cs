using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// How a dedupe volume spreads new records over its file systems.
    /// </summary>
    [DataContract]
    public enum AllocationPolicy
    {
        [EnumMember] Default,
        [EnumMember] Sequential,
        [EnumMember] RoundRobin,
        [EnumMember] MostFreeSpace
    }
}
