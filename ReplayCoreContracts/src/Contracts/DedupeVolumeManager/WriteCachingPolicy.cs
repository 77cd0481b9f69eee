using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// How writes to a repository file reach its disk.
    /// </summary>
    [DataContract]
    public enum WriteCachingPolicy
    {
        [EnumMember] Default,
        [EnumMember] Buffered,
        [EnumMember] Unbuffered
    }
}
