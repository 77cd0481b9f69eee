using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cloud.DRaaS.Common.Contracts.Metadata
{
    /// <summary>
    /// The custom metadata of one volume.
    /// </summary>
    [Serializable]
    [DataContract(Name = "volumeCustomMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumeCustomMetadata
    {
        [DataMember(Name = "id")]
        public MetadataId Id { get; set; }

        /// <summary>
        /// The custom metadata dictionary of the volume, serialized by the binary serializer; null when none was stored.
        /// </summary>
        [DataMember(Name = "customMetadata")]
        public byte[] CustomMetadata { get; set; }
    }
}
