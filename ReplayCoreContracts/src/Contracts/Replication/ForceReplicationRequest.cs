/*
 * Asks a Core, by CoreId, to replicate the listed machines now. It can also ask it to handle
 * orphans and to force specific volume images by id.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.CollectionDataContracts;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "forceReplicationRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ForceReplicationRequest
    {

        [DataMember(Name = "coreId")]
        public Guid CoreId { get; set; }

        /// <summary>
        /// No constructor fills this, so it is null unless a caller or the serializer sets it.
        /// </summary>
        [DataMember(Name = "agents")]
        public List<Guid> Agents { get; set; }

        [DataMember(Name = "forceFixOrphans")]
        public bool ForceFixOrphans { get; set; }

        [DataMember(Name = "forcedVolumeImageIds")]
        public StringCollection ForcedVolumeImageIds { get; set; }
    }
}
