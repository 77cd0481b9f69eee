/*
 * One recovery point of an agent as the cloud records it: the Core, agent and repository it
 * belongs to, its agent metadata entry, its display name and times, whether it is replicated, and
 * the volume images it holds.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Cloud.DRaaS.Common.Contracts.Transfer;

namespace Cloud.DRaaS.Common.Contracts.RecoveryPoints
{
    [Serializable]
    [DataContract(Name = "recoveryPointDto", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RecoveryPointDto
    {
        [DataMember(Name = "recoveryPointId")]
        public string RecoveryPointId { get; set; }

        [DataMember(Name = "coreId")]
        public Guid CoreId { get; set; }

        [DataMember(Name = "agentId")]
        public Guid AgentId { get; set; }

        [DataMember(Name = "repositoryId")]
        public Guid RepositoryId { get; set; }

        [DataMember(Name = "agentMetadataId")]
        public Guid AgentMetadataId { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "utcCreateTimestamp")]
        public DateTime UtcCreateTimestamp { get; set; }

        [DataMember(Name = "utcModifiedTimestamp")]
        public DateTime UtcModifiedTimestamp { get; set; }

        [DataMember(Name = "isReplicated")]
        public bool IsReplicated { get; set; }

        [DataMember(Name = "volumeImages")]
        public List<VolumeImageDto> VolumeImages { get; set; }
        
        /// <summary>
        /// The constructor starts VolumeImages empty so callers can add to it at once.
        /// DataContractSerializer does not run constructors, so a deserialized point whose
        /// volumeImages element is missing still has a null list.
        /// </summary>
        public RecoveryPointDto()
        {
            VolumeImages = new List<VolumeImageDto>();
        }
    }
}
