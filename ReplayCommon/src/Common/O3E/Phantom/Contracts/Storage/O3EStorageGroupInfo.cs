/*
 * Holds the figures of one storage group as a serializable data contract: name, savings
 * percentages, throughput, cleaner status, encryption flag, and byte, file and node counts.
 * IO3EStorageGroup.GetStorageGroupInfo hands it out, and there is no logic beyond property
 * storage.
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
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.Diagnostic;
using Replay.Common.O3E.Phantom.Contracts.DvmCompatibility;
using Replay.Common.O3E.Phantom.Contracts.Internal.LockingPolicy;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data.StorageLayerApiTypes;
using Replay.Common.O3E.Phantom.Contracts.Operations.O3E;
using Replay.Common.O3E.Phantom.Implementation;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Common.O3E.Phantom.Implementation.Internal.DvmCompatibility;
using Replay.Common.O3E.Phantom.Implementation.Internal.LockingPolicy;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Common.O3E.Phantom.Contracts.Storage
{
    /// <summary>
    /// Unlike O3ERepositoryStatistics, this has no physical capacity or usage, but it adds savings,
    /// cleaner status and encryption.
    /// </summary>
    [DataContract]
    public class O3EStorageGroupInfo
    {
        /// <summary>
        /// The name of the group the figures belong to, the same value as IO3EStorageGroup.Name.
        /// </summary>
        [DataMember]
        public string Name { get; set; }
        // Savings in percent.

        [DataMember]
        public double CompressionSavings { get; set; }

        /// <summary>
        /// Savings are doubles, so fractional percentages are kept; the byte counts below are whole
        /// ulongs.
        /// </summary>
        [DataMember]
        public double DedupeSavings { get; set; }

        [DataMember]
        public ulong ReadThroughput { get; set; }

        [DataMember]
        public ulong WriteThroughput { get; set; }

        /// <summary>
        /// A free-form string rather than an enum, so readers must compare text.
        /// </summary>
        [DataMember]
        public string CleanerStatus { get; set; }

        // Compression and dedupe savings together, in percent.
        [DataMember]
        public double TotalSavings { get; set; }

        /// <summary>
        /// True when the group's content is encrypted.
        /// </summary>
        [DataMember]
        public bool Encryption { get; set; }

        /// <summary>
        /// These byte counts mirror the same-named members of O3ERepositoryStatistics but stand
        /// alone; nothing converts between the two types.
        /// </summary>
        [DataMember]
        public ulong BytesIngested { get; set; }

        [DataMember]
        public ulong BytesPostDedupe { get; set; }

        [DataMember]
        public ulong BytesPostCompression { get; set; }

        [DataMember]
        public ulong BytesPostEncryption { get; set; }

        [DataMember]
        public ulong NumberOfFiles { get; set; }

        [DataMember]
        public ulong NumberOfNodes { get; set; }
    }
}
