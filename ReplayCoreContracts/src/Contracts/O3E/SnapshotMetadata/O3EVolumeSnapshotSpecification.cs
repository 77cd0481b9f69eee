/*
 * Describes one volume snapshot as serializable metadata. It holds the snapshot's name and number,
 * sizes, timestamps, encryption flag and key id, version, origin, completeness and synthetic-base
 * flags, and its links to neighbouring snapshots. The Order values fix the sequence, 1 through 18,
 * in which DataContractSerializer writes the members. Snapshots are linked by name and number.
 * Each specification records a single previous snapshot and a previous synthetic base, while
 * NextSnapshotNames is a list that can name several successors.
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
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.MetadataCaching;
using Replay.Core.Contracts.O3E.Relocating;
using Replay.Core.Contracts.O3E.ServerManagement;
using Replay.Core.Contracts.O3E.VolumeSnapshot;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Contracts.O3E.SnapshotMetadata
{
    [DataContract]
    public class O3EVolumeSnapshotSpecification
    {
        public O3EVolumeSnapshotSpecification()
        {
            // Only NextSnapshotNames gets a value at construction, so a newly built object has an
            // empty list rather than null. DataContractSerializer does not run constructors when
            // it deserializes, so a deserialized object that lacks this member can still hold
            // null.
            NextSnapshotNames = new List<string>();
        }
        /// <summary>
        /// Members are written in ascending Order. A new member given Order 19 therefore leaves the
        /// positions of the existing eighteen unchanged.
        /// </summary>
        [DataMember(Order = 1)]
        public string Name { get; set; }

        [DataMember(Order = 2)]
        public ulong Number { get; set; }

        [DataMember(Order = 3)]
        public ulong Capacity { get; set; }

        [DataMember(Order = 4)]
        public ulong Size { get; set; }

        [DataMember(Order = 5)]
        public ulong WritableSize { get; set; }

        /// <summary>
        /// Created and Modified use different types. Modified is a DateTimeOffset and keeps an
        /// explicit offset. Created is a DateTime, whose meaning depends on its Kind.
        /// </summary>
        [DataMember(Order = 6)]
        public DateTime Created { get; set; }

        [DataMember(Order = 7)]
        public DateTimeOffset Modified { get; set; }

        [DataMember(Order = 8)]
        public bool IsEncrypted { get; set; }

        [DataMember(Order = 9)]
        public string EncryptionKeyId { get; set; }

        [DataMember(Order = 10)]
        public O3EVersionInfo VersionInfo { get; set; }

        /// <summary>
        /// When Origin is not assigned, it holds Normal, the first enum member.
        /// </summary>
        [DataMember(Order = 11)]
        public O3EVolumeSnapshotOrigin Origin { get; set; }

        [DataMember(Order = 12)]
        public bool Incomplete { get; set; }

        [DataMember(Order = 13)]
        public bool IsSyntheticBase { get; set; }

        [DataMember(Order = 14)]
        public bool DependsOnSyntheticBase { get; set; }

        [DataMember(Order = 15)]
        public string PreviousSnapshotName { get; set; }

        /// <summary>
        /// PreviousSnapshotName and PreviousSnapshotNumber are separate fields, and nothing checks
        /// that they point to the same snapshot. A snapshot with no predecessor keeps the defaults,
        /// null and 0, unless the producer sets them.
        /// </summary>
        [DataMember(Order = 16)]
        public ulong PreviousSnapshotNumber { get; set; }

        [DataMember(Order = 17)]
        public string PreviousSyntheticBaseSnapshotName { get; set; }

        [DataMember(Order = 18)]
        public List<string> NextSnapshotNames { get; set; }
    }
}
