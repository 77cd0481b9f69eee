/*
 * Serializable details for a change to a repository's frozen state: its id, name and kind, and the
 * new frozen flag. The id goes into the inherited RepositoryId, while the name, flag and kind are
 * declared here as data members.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Common.Contracts.Repositories;

namespace Replay.Core.Contracts.Events.EventDefinitions.RepositoryCommon
{
    /// <summary>
    /// A repository, its kind and whether it is now frozen.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class RepositoryFrozenStatusChangedEventDetailsInfo : EventDetailsInfo
    {
        /// <summary>
        /// The parameterless constructor leaves every value at its default, so IsFrozen reads false
        /// until it is set.
        /// </summary>
        public RepositoryFrozenStatusChangedEventDetailsInfo()
        {
        }

        public RepositoryFrozenStatusChangedEventDetailsInfo(Guid repositoryId, string repositoryName, bool isFrozen, RepositoryType repositoryType)
        {
            RepositoryId = repositoryId;
            RepositoryName = repositoryName;
            IsFrozen = isFrozen;
            RepositoryType = repositoryType;
        }

        [DataMember]
        public string RepositoryName { get; set; }

        [DataMember]
        public bool IsFrozen { get; set; }

        [DataMember]
        public RepositoryType RepositoryType { get; set; }
    }
}
