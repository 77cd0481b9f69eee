/*
 * Serializable details for a repository status change, used by both the created and the
 * status-changed events. Two constructors build it: one sets no status, and one chains to it and
 * then adds the status. In both, the id lands in the inherited RepositoryId.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Common.Contracts.Repositories;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Contracts.Events.EventDefinitions.RepositoryCommon
{
    /// <summary>
    /// A repository, its kind and the status it changed to.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class RepositoryStatusChangedEventDetailsInfo : EventDetailsInfo
    {
        public RepositoryStatusChangedEventDetailsInfo()
        {
        }

        /// <summary>
        /// Leaves Status at default(RepositoryStatus); use the four-argument overload when the new
        /// status matters.
        /// </summary>
        public RepositoryStatusChangedEventDetailsInfo(Guid repositoryId, string repositoryName, RepositoryType repositoryType)
        {
            RepositoryId = repositoryId;
            RepositoryName = repositoryName;
            RepositoryType = repositoryType;
        }

        /// <summary>
        /// Chains to the three-argument constructor first, so id, name and kind are all set before
        /// Status is assigned.
        /// </summary>
        public RepositoryStatusChangedEventDetailsInfo(Guid repositoryId, string repositoryName, RepositoryStatus status, RepositoryType repositoryType)
            : this(repositoryId, repositoryName, repositoryType)
        {
            Status = status;
        }

        [DataMember]
        public string RepositoryName { get; set; }

        [DataMember]
        public RepositoryStatus Status { get; set; }

        [DataMember]
        public RepositoryType RepositoryType { get; set; }
    }
}
