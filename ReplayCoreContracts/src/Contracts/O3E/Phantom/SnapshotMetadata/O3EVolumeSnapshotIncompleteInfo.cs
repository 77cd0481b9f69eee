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
    public class O3EVolumeSnapshotIncompleteInfo
    {
        [DataMember]
        public bool Incomplete { get; set; }

        [DataMember]
        public bool IncompleteCreatedAfterRollback { get; set; }
        // Names of the previous snapshot (by the Core's chain and by the server's) that were missing when the snapshot was made.

        [DataMember]
        public string AbsentPreviousSnapshotReplay { get; set; }

        [DataMember]
        public string AbsentPreviousSnapshotO { get; set; }

        [DataMember]
        public string AbsentRolledBackSnapshotO { get; set; }
    }
}
