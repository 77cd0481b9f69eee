using System;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// Persists the dedupe cache of every mounted DVM repository to disk.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class PersistDedupeCacheJobRequest : BackgroundJobRequest
    {
        /// <summary>
        /// The pause between two volumes, so that persisting does not hold the disks all at once.
        /// </summary>
        [DataMember]
        public TimeSpan ThrottlingInterval { get; set; }
    }
}
