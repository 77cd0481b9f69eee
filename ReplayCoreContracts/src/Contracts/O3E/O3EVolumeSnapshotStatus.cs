using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Contracts.Storage;
using Replay.Core.Contracts.O3E.SnapshotMetadata;

namespace Replay.Core.Contracts.O3E
{
    [Flags]
    [DataContract]
    public enum O3EVolumeSnapshotStatus
    {
        [EnumMember]
        Ok = 0,
        [EnumMember]
        DependsOnPreviousSnapshot = 1,
        [EnumMember]
        PreviousSnapshotMissing = 2
    }
}
