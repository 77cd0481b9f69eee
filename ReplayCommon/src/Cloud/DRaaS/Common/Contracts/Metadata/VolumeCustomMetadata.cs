using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cloud.DRaaS.Common.Contracts.Metadata
{
    /// <summary>
    /// The named custom metadata values of one volume.
    /// </summary>
    [Serializable]
    [DataContract(Name = "volumeCustomMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumeCustomMetadata
    {
        public VolumeCustomMetadata()
        {
            Values = new Dictionary<string, byte[]>();
        }

        [DataMember(Name = "id")]
        public MetadataId Id { get; set; }

        [DataMember(Name = "values")]
        public Dictionary<string, byte[]> Values { get; set; }
    }
}
