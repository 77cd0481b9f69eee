/*
 * Lists the states a volume snapshot's creation can be in, as a data contract enum. Members have
 * no explicit values, so each is numbered by its position, from 0 (Uninitialized) to 8 (Mounted).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Contracts.Diagnostic;
using Replay.Common.O3E.Contracts.DvmCompatibility;
using Replay.Common.O3E.Contracts.O3EFileSystem;
using Replay.Common.O3E.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Contracts.Operations.O3E;
using Replay.Common.O3E.Contracts.Storage;
using Replay.Common.O3E.Contracts.Storage.Data;
using Replay.Common.O3E.Implementation;
using Replay.Common.O3E.Implementation.Internal;
using Replay.Common.O3E.Implementation.Internal.DvmCompatibility;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.R3;
using Replay.Core.Contracts.Events.EventDefinitions.R3.Migration;
using Replay.Core.Contracts.Events.EventDefinitions.R3.R3Repository;
using Replay.Core.Contracts.Events.EventDefinitions.R3.R3Service;
using Replay.Core.Contracts.Events.EventDefinitions.VolumeImages;
using Replay.Core.Contracts.O3E.MetadataCaching;
using Replay.Core.Contracts.O3E.Relocating;
using Replay.Core.Contracts.O3E.ServerManagement;
using Replay.Core.Contracts.O3E.SnapshotMetadata;
using Replay.Core.Contracts.O3E.VolumeSnapshot;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Contracts.O3E
{
    /// <summary>
    /// [EnumMember] without a Value makes the serializer write each member by name, so renaming a
    /// member breaks reading of data written earlier. Inserting a member in the middle keeps
    /// serialized names intact but shifts the integer of every later member, which matters to any
    /// code that stores the number.
    /// </summary>
    [DataContract]
    public enum O3EVolumeSnapshotCreationState
    {
        /// <summary>
        /// Value 0, so any field of this type that was never set reads as Uninitialized.
        /// </summary>
        [EnumMember]
        Uninitialized,
        [EnumMember]
        Created,
        [EnumMember]
        ContentUpdating,
        /// <summary>
        /// Completed is 3 and Incomplete is 4. The enum has no [Flags], so each name is a separate
        /// state, not a combination of bits.
        /// </summary>
        [EnumMember]
        Completed,
        [EnumMember]
        Incomplete,
        [EnumMember]
        Failed,
        /// <summary>
        /// VolumeSnapshotUncommitted (6) and VolumeSnapshotCommitted (7) are separate members. This
        /// type does not define which state may follow which.
        /// </summary>
        [EnumMember]
        VolumeSnapshotUncommitted,
        [EnumMember]
        VolumeSnapshotCommitted,
        // The snapshot is mounted; its short description leaves the local metadata cache.
        [EnumMember]
        Mounted
    }
}
