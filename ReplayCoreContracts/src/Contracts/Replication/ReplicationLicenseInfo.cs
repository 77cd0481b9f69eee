/*
 * Holds a mapped Core identifier together with a map from one machine identifier to another, as a
 * serializable license contract.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "replicationLicenseInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicationLicenseInfo
    {
        /// <summary>
        /// Machines licensed under another id are added as they are found.
        /// </summary>
        public ReplicationLicenseInfo()
        {
            // A new instance starts with an empty map, but DataContractSerializer does not run
            // constructors, so a received message that lacks this member leaves the map null.
            MappedAgentIdsMap = new Dictionary<Guid, Guid>();
        }

        [DataMember(Name = "mappedCoreId")]
        public Guid MappedCoreId { get; set; }

        /// <summary>
        /// Each key can appear only once, so a machine maps to exactly one other id.
        /// </summary>
        [DataMember(Name = "mappedAgentIdsMap")]
        public Dictionary<Guid, Guid> MappedAgentIdsMap { get; set; }
    }
}
