using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Identifies a version built in the staging area until it is committed.
    /// </summary>
    [DataContract]
    public class StagingAreaFileVersionInfo
    {
        [DataMember]
        public Guid AgentId { get; set; }

        [DataMember]
        public Guid VolumeId { get; set; }

        [DataMember]
        public uint EpochNumber { get; set; }

        [DataMember]
        public ulong IndexFileId { get; set; }
    }
}
