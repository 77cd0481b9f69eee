using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.Storage;
using Replay.Core.Contracts.O3E.Phantom.SnapshotMetadata;

namespace Replay.Core.Contracts.O3E.Phantom
{
    [Flags]
    [DataContract]
    public enum O3EVolumeSnapshotStatus
    {
        [EnumMember]
        Ok = 0,
        [EnumMember]
        Incremental = 1,
        [EnumMember]
        NonIncremental = 2,
        [EnumMember]
        Orphaned = 4,
        [EnumMember]
        PreviousSnapshotMissing = 8
    }
}
