using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// The write caching policy to give one repository file.
    /// </summary>
    [DataContract]
    public class RepositoryWriteCachingPolicy
    {
        [DataMember]
        public string FileId { get; set; }

        [DataMember]
        public WriteCachingPolicy WriteCachingPolicy { get; set; }
    }
}
