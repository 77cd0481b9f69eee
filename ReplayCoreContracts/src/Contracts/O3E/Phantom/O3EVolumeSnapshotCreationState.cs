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
    [DataContract]
    public enum O3EVolumeSnapshotCreationState
    {
        [EnumMember]
        NotInitialized,
        [EnumMember]
        Individual,
        [EnumMember]
        Holistic,
        [EnumMember]
        Mounted,
        [EnumMember]
        Replicating,
        [EnumMember]
        ReplicationInProgress,
        [EnumMember]
        ReplicationInterrupted,
        [EnumMember]
        ReplicationAbortedByError,
        [EnumMember]
        ReplicationAbortedByStopCommand,
        [EnumMember]
        ReplicationFailedUnexpectedly,
        [EnumMember]
        Finished,
        [EnumMember]
        Completed,
        [EnumMember]
        CompletedAfterRollback,
        [EnumMember]
        CommittedAfterFailedRollback,
        [EnumMember]
        InProgressRolledBack,
        [EnumMember]
        Failure,
        [EnumMember]
        Recycling
    }
}
