/*
 * Pairs a string volume image identifier with that image's header, so the header metadata of one
 * replicated image travels without any other image data.
 */
using System;
using Replay.Core.Contracts.RecoveryPoints;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "replicatedVolumeImageMetadataInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicatedVolumeImageMetadataInfo
    {

        /// <summary>
        /// A string, not a Guid, so matching against other ids is by text.
        /// </summary>
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "imageHeader")]
        public VolumeImageHeader ImageHeader { get; set; }
    }
}
