using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories.FileAbstraction
{
    /// <summary>
    /// A version in the staging area: its index file and the volume and epoch it belongs to.
    /// </summary>
    [DataContract]
    public class StagingAreaFileMetadata
    {
        [DataMember]
        public ulong IndexFileId { get; set; }

        [DataMember]
        public string VolumeId { get; set; }

        [DataMember]
        public uint EpochNumber { get; set; }
    }
}
