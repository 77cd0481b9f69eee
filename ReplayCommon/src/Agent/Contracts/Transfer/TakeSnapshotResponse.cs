/*
 * Result of a snapshot: the id of the snapshot set, whether it is consistent, and per-volume info
 * keyed by volume name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Agent.Contracts.Transfer
{
    [DataContract(Name = "takeSnapshotResponse", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class TakeSnapshotResponse
    {
        public TakeSnapshotResponse()
        {
            // Not run on deserialization, so a response without "volumeSnapshots" leaves this null
            // rather than empty.
            VolumeSnapshots = new VolumeSnapshotInfoDictionary();
        }

        [DataMember(Name = "snapshotSetId")]
        public Guid SnapshotSetId { get; set; }

        [DataMember(Name = "isConsistent")]
        public bool IsConsistent { get; set; }

        [DataMember(Name = "volumeSnapshots")]
        public VolumeSnapshotInfoDictionary VolumeSnapshots { get; set; }
    }
}
