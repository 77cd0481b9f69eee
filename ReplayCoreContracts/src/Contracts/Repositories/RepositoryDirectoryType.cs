using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// What a folder of a repository file holds.
    /// </summary>
    [DataContract]
    public enum RepositoryDirectoryType
    {
        [EnumMember] Data,
        [EnumMember] Metadata,
        [EnumMember] Meta = Metadata
    }
}
