using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.Storage;
using Replay.Core.Contracts.O3E.Phantom;

namespace Replay.Core.Contracts.O3E.Phantom.SnapshotMetadata
{
    [DataContract]
    public class ReplayLinkage
    {
        // Neighbours of a snapshot as the Core chains its recovery points.
        public ReplayLinkage()
        {
            NextSnapshotNames = new List<string>();
        }
        [DataMember]
        public string PreviousSnapshotName { get; set; }

        [DataMember]
        public ulong PreviousSnapshotNumber { get; set; }

        [DataMember]
        public List<string> NextSnapshotNames { get; set; }
    }
}
