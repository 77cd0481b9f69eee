using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Settings of the DVM repository service: where the dedupe cache and the integrity check data
    /// are kept and how large the cache is.
    /// </summary>
    [DataContract]
    public class RepositoryServiceConfiguration
    {
        [DataMember]
        public string PrimaryCachePath { get; set; }

        [DataMember]
        public string SecondaryCachePath { get; set; }

        [DataMember]
        public string CacheMetadataPath { get; set; }

        [DataMember]
        public ulong DedupeCacheSize { get; set; }

        [DataMember]
        public string IntegrityCheckMetadataPath { get; set; }

        /// <summary>
        /// Duplicate volume images are deleted during the next maintenance of each repository.
        /// </summary>
        [DataMember]
        public bool ClearDuplicates { get; set; }

        /// <summary>
        /// Bytes of index entries the deferred delete removes between two checkpoints of its queue.
        /// </summary>
        [DataMember]
        public ulong FlushDeleteIndexInterval { get; set; }
    }
}
