namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Common.Contracts.Metadata.Storage;

    /// <summary>
    /// The part of a volume image header that is kept in memory for every image.
    /// </summary>
    [DataContract]
    public class VolumeImageHeaderLight
    {
        [DataMember]
        public VolumeName Name { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public ReplayInfo ReplayInfo { get; set; }

        [DataMember]
        public Guid AgentId { get; set; }
    }
}
