/*
 * Lists the volumes to snapshot.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Agent.Contracts.Transfer
{
    [DataContract(Name = "takeSnapshotRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class TakeSnapshotRequest
    {
        public TakeSnapshotRequest()
        {
            // Empty for callers who build a request; DataContractSerializer skips constructors, so
            // a received request that lacks "volumes" holds null.
            Volumes = new VolumeNameCollection();
        }

        [DataMember(Name = "volumes")]
        public VolumeNameCollection Volumes { get; set; }
    }
}
