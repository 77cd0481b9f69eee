using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// How records are stored when written.
    /// </summary>
    [Flags]
    [DataContract]
    public enum Modes
    {
        [EnumMember] None = 0,
        [EnumMember] Deduplicate = 1,
        [EnumMember] Compress = 2
    }
}
