namespace Replay.Core.Contracts.FileSearch
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// A file found by a search.
    /// </summary>
    [DataContract]
    public class FoundFileInfo
    {
        [DataMember]
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the path of the file below the root of its volume.
        /// </summary>
        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public long Length { get; set; }

        [DataMember]
        public DateTime LastWriteTime { get; set; }

        [DataMember]
        public string VolumeImageId { get; set; }

        /// <summary>
        /// Gets or sets the name of the volume of the agent the file is on.
        /// </summary>
        [DataMember]
        public string AgentVolumeName { get; set; }

        [DataMember]
        public DateTime RecoveryPointTimestamp { get; set; }
    }
}
