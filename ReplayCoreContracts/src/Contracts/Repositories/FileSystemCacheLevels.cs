using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Caches a repository keeps of its file system.
    /// </summary>
    [Flags]
    [DataContract]
    public enum FileSystemCacheLevels
    {
        [EnumMember] None = 0,
        [EnumMember] DeDupCache = 1
    }
}
