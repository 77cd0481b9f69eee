namespace Replay.Common.Contracts.Metadata
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Common.Contracts.Metadata.Storage;

    /// <summary>
    /// The metadata of a protected machine.
    /// </summary>
    [DataContract]
    public class AgentMetadata
    {
        public AgentMetadata()
        {
            Volumes = new VolumesCollection();
        }

        [DataMember]
        public Guid AgentId { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public VolumesCollection Volumes { get; set; }
    }
}
