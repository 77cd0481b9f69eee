/*
 * Holds tuning values for the O3E storage layer as a data contract, with defaults set in the
 * constructor. A fresh instance has a 64-entry cache, four read threads, four write threads each
 * for migration and relocation, one pipeline thread per processor, compression and metadata
 * caching on, 1 GiB flush thresholds, an 8 MiB read buffer, up to 100 snapshot check errors and
 * three bitmap cache folder names. DataContractSerializer skips the constructor when
 * deserializing, so members missing from incoming data come back as zero, false or null, not these
 * defaults.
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
using Replay.Common.O3E.Phantom.Contracts.Diagnostic;
using Replay.Common.O3E.Phantom.Contracts.DvmCompatibility;
using Replay.Common.O3E.Phantom.Contracts.Internal.LockingPolicy;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data.StorageLayerApiTypes;
using Replay.Common.O3E.Phantom.Contracts.Operations.O3E;
using Replay.Common.O3E.Phantom.Contracts.Storage;
using Replay.Common.O3E.Phantom.Implementation;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Common.O3E.Phantom.Implementation.Internal.DvmCompatibility;
using Replay.Common.O3E.Phantom.Implementation.Internal.LockingPolicy;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Common.O3E.Phantom.Contracts
{
    [DataContract]
    public class O3ELowLevelConfiguration
    {
        /// <summary>
        /// Sets every property but ClientSideDeduplication, which therefore starts false.
        /// </summary>
        public O3ELowLevelConfiguration()
        {
            ArchiveAndReplicationDataCacheCapacity = 64;
            ArchiveAndReplicationReadThreads = 4;
            // Read when the object is built, so it matches the building machine's processor count;
            // a deserialized copy keeps the sender's value.
            DataProcessingPipelineMaxThreads = Environment.ProcessorCount;
            EnableArchiveAndReplicationCompression = true;
            EnableMetadataCaching = true;
            ForceCompressionWhenEncryptionIsEnabled = true;
            // 1024L * 1024 * 1024 = 1,073,741,824 bytes (1 GiB); the L keeps the product in long,
            // the property's type.
            MigrationFlushAfterBytes = 1024L * 1024 * 1024;
            RelocationFlushAfterBytes = 1024L * 1024 * 1024;
            MigrationWriteThreads = 4;
            RelocationWriteThreads = 4;
            // 8U * 1024 * 1024 = 8,388,608 bytes (8 MiB), computed in uint to match the property.
            ReadBufferSize = 8U * 1024 * 1024;
            // Copied once from O3EConstants, so a value set or deserialized later can differ from
            // the constant.
            RecordLookupEntrySize = O3EConstants.RecordLookupEntrySize;
            SnapshotCheckMaxErrors = 100;
            // Plain names without any separator, one each for migration, relocation and
            // replication bitmaps.
            MigrationIndividualBitmapCachePath = "MigrationBitmaps";
            RelocationIndividualBitmapCachePath = "RelocationBitmaps";
            ReplicationIndividualBitmapCachePath = "ReplicationBitmaps";
        }
        [DataMember]
        public int ArchiveAndReplicationDataCacheCapacity { get; set; }

        [DataMember]
        public int ArchiveAndReplicationReadThreads { get; set; }

        /// <summary>
        /// Whether agents that write straight into the repository may deduplicate on their side.
        /// </summary>
        [DataMember]
        public bool ClientSideDeduplication { get; set; }

        [DataMember]
        public int DataProcessingPipelineMaxThreads { get; set; }

        [DataMember]
        public bool EnableArchiveAndReplicationCompression { get; set; }

        [DataMember]
        public bool EnableMetadataCaching { get; set; }

        [DataMember]
        public bool ForceCompressionWhenEncryptionIsEnabled { get; set; }

        [DataMember]
        public long MigrationFlushAfterBytes { get; set; }

        [DataMember]
        public string MigrationIndividualBitmapCachePath { get; set; }

        [DataMember]
        public int MigrationWriteThreads { get; set; }

        [DataMember]
        public uint ReadBufferSize { get; set; }

        [DataMember]
        public uint RecordLookupEntrySize { get; set; }

        [DataMember]
        public long RelocationFlushAfterBytes { get; set; }

        [DataMember]
        public string RelocationIndividualBitmapCachePath { get; set; }

        [DataMember]
        public int RelocationWriteThreads { get; set; }

        [DataMember]
        public string ReplicationIndividualBitmapCachePath { get; set; }

        [DataMember]
        public uint SnapshotCheckMaxErrors { get; set; }
    }
}
