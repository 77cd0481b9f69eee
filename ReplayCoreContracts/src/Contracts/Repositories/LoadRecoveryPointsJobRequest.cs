/*
 * A serializable request for a child background job, carrying the repository both by id and by
 * display name so the job can report on it without another lookup.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Loads the recovery points stored in a repository.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class LoadRecoveryPointsJobRequest : ChildBackgroundJobRequest, IRepositoryBackgroundJobRequest
    {
        /// <summary>
        /// Sent with the request, as every [DataMember] property is; the job side reads the same
        /// value.
        /// </summary>
        [DataMember]
        public Guid RepositoryId { get; set; }

        [DataMember]
        public string RepositoryName { get; set; }
    }
}
