/*
 * A serializable child-job request that names the repository by id alone.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Rebuilds the dedupe cache of a repository.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class RecalculateDeduplicationCacheRequest : ChildBackgroundJobRequest, IRepositoryBackgroundJobRequest
    {
        /// <summary>
        /// Sent with the request; it is the only value the job gets from it.
        /// </summary>
        [DataMember]
        public Guid RepositoryId { get; set; }
    }
}
