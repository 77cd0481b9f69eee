/*
 * A serializable request for a child background job. MountRepositoryJobRequest derives from it
 * without adding members, so both send the same four values.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Mounts a repository; also what a repository does while it mounts.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class MountRepositoryRequest : ChildBackgroundJobRequest, IRepositoryBackgroundJobRequest
    {
        /// <summary>
        /// Names the repository by id; RepositoryName travels alongside for display.
        /// </summary>
        [DataMember]
        public Guid RepositoryId { get; set; }

        [DataMember]
        public string RepositoryName { get; set; }

        /// <summary>
        /// Shares its name and type with the flag on MaintainRepositoryJobRequest.
        /// </summary>
        [DataMember]
        public bool RefreshRecoveryPointsCache { get; set; }

        /// <summary>
        /// Left false unless set; nothing here gives it a default.
        /// </summary>
        [DataMember]
        public bool IsNewlyCreatedRepository { get; set; }
    }
}
