/*
 * A job request naming a repository by id with two flags, DeleteRepositoryContent and
 * DeleteContainers. Both are false unless set, and the id is exposed through
 * IRepositoryBackgroundJobRequest.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Deletes or disconnects a repository.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class DeleteRepositoryJobRequest : BackgroundJobRequest, IRepositoryBackgroundJobRequest
    {
        [DataMember]
        public Guid RepositoryId { get; set; }

        [DataMember]
        public bool DeleteRepositoryContent { get; set; }

        [DataMember]
        public bool DeleteContainers { get; set; }
    }
}
