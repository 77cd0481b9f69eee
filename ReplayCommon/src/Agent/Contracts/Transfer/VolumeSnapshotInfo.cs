/*
 * Per-volume snapshot result holding two URIs, one for block data and one for block hashes;
 * TakeSnapshotResponse keys these by volume.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Agent.Contracts.Transfer
{
    [DataContract(Name = "volumeSnapshotInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumeSnapshotInfo
    {
        [DataMember(Name = "blockDataUri")]
        public Uri BlockDataUri { get; set; }

        [DataMember(Name = "blockHashesUri")]
        public Uri BlockHashesUri { get; set; }
    }
}
