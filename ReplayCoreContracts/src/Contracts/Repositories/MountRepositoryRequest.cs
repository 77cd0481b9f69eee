using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// What to do while mounting a repository.
    /// </summary>
    [DataContract]
    public class MountRepositoryRequest
    {
        [DataMember]
        public Guid RepositoryId { get; set; }

        [DataMember]
        public string RepositoryName { get; set; }

        /// <summary>
        /// Rebuilds the cached view of the repository's file system during the mount.
        /// </summary>
        [DataMember]
        public bool RefreshRecoveryPointsCache { get; set; }

        [DataMember]
        public bool IsNewlyCreatedRepository { get; set; }
    }
}
