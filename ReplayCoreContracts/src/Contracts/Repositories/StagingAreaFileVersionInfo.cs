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
        public string AgentId { get; set; }

        [DataMember]
        public string VolumeId { get; set; }

        [DataMember]
        public uint EpochNumber { get; set; }

        [DataMember]
        public ulong IndexFileId { get; set; }
    }
}
