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
        [DataMember(Order = 1)]
        public ulong IndexFileId { get; set; }

        [DataMember(Order = 2)]
        public string VolumeId { get; set; }

        [DataMember(Order = 3)]
        public uint EpochNumber { get; set; }
    }
}
