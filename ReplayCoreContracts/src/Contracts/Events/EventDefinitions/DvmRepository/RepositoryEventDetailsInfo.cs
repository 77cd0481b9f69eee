/*
 * Payload naming a repository for repository events; derived details types pass the ID and name up
 * through the two-argument constructor.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Contracts.Events.EventDefinitions.DvmRepository
{
    /// <summary>
    /// Names the repository an event is about.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class RepositoryEventDetailsInfo : EventDetailsInfo
    {
        public RepositoryEventDetailsInfo()
        {
        }

        public RepositoryEventDetailsInfo(Guid repositoryId, string repositoryName)
        {
            // Fills the inherited nullable RepositoryId, making it non-null even for Guid.Empty;
            // the parameterless constructor leaves it null.
            RepositoryId = repositoryId;
            RepositoryName = repositoryName;
        }

        [DataMember]
        public string RepositoryName { get; set; }
    }
}
