/*
 * Carries the flags for one maintenance run of a repository as a serializable data contract.
 * Unlike the mount and load requests, it is a top-level BackgroundJobRequest, not a
 * ChildBackgroundJobRequest.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Mounts and maintains a repository at start-up or after an outage.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class MaintainRepositoryJobRequest : BackgroundJobRequest, IRepositoryBackgroundJobRequest
    {
        [DataMember]
        public Guid RepositoryId { get; set; }

        /// <summary>
        /// False unless the requester sets it; no default is given here.
        /// </summary>
        [DataMember]
        public bool PerformFullCheck { get; set; }

        /// <summary>
        /// MountRepositoryRequest has a flag of the same name and type.
        /// </summary>
        [DataMember]
        public bool RefreshRecoveryPointsCache { get; set; }

        /// <summary>
        /// MountRepositoryRequest also carries this flag, beside RefreshRecoveryPointsCache.
        /// </summary>
        [DataMember]
        public bool IsNewlyCreatedRepository { get; set; }
    }
}
