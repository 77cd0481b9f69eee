using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.BackupRepository
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class RepositoryEventDetailsInfo : EventDetailsInfo
    {
        public RepositoryEventDetailsInfo()
        {
        }

        public RepositoryEventDetailsInfo(Guid repositoryId, string repositoryName)
        {
            RepositoryId = repositoryId;
            RepositoryName = repositoryName;
        }

        [DataMember]
        public string RepositoryName { get; set; }
    }
}
