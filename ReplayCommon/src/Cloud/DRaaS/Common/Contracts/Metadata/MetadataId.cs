using System;
using System.Runtime.Serialization;

namespace Cloud.DRaaS.Common.Contracts.Metadata
{
    /// <summary>
    /// A metadata entry in the cloud: the container it belongs to (an agent or a volume) and the entry in it.
    /// </summary>
    [Serializable]
    [DataContract(Name = "metadataId", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MetadataId
    {
        [DataMember(Name = "containerId")]
        public Guid ContainerId { get; set; }

        [DataMember(Name = "entryId")]
        public Guid EntryId { get; set; }
    }
}
