/*
 * Contract for a mounted dedupe volume. Record work runs through Start methods that return tasks.
 * Each task yields a result object that carries the ids, count and caller state, and disposing
 * that result frees its buffers. Most operations come as a pair: one overload over IBuffer types
 * and one over plain arrays. Statistics come from GetStatistics and RefreshStatistics, file
 * systems are added with AddFileSystem, and RPFS files are reached through
 * RecoveryPointFileSystem.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// A mounted dedupe volume: records are written, read, matched and reference-counted through it.
    /// </summary>
    public interface IDedupeVolume : IDisposable
    {
        bool IsMounted { get; }

        uint OutstandingOpsCount { get; }

        VolumeDescriptor Descriptor { get; }

        IEnumerable<IDedupeFileSystem> FileSystems { get; }

        uint MaxConcurrentOperations { get; }

        IRecoveryPointFileSystem RecoveryPointFileSystem { get; }

        void ThrowIfNotAvailable();

        IVolumeStatistics GetStatistics();

        void RefreshStatistics();

        void Flush();

        Task StartRecalculateDeduplicationCache(Action<object, double> progressCallback, object state);

        void Mount();

        void Unmount();

        void Reformat();

        void AddFileSystem(FileSystemDescriptor descriptor);

        /// <summary>
        /// The key is an ICryptographicKey from IDedupeVolumeManager.CreateKey; only this IBuffer
        /// overload and its raw-read sibling default state to null.
        /// </summary>
        Task<IReadRecordsResult> StartReadRecords(IBuffer<byte> dataBuffer, IBuffer<ulong> recordIds, uint recordSize, uint recordCount, ICryptographicKey key, object state = null);

        Task<IReadRecordsResult> StartReadRecords(byte[] dataBuffer, ulong[] recordIds, uint recordSize, uint recordCount, ICryptographicKey key, object state);

        /// <summary>
        /// Modes is a flags value, so Deduplicate | Compress, value 3, asks for both, and None,
        /// value 0, for neither.
        /// </summary>
        Task<IWriteRecordsResult> StartWriteRecords(IBuffer<byte> dataBuffer, IBuffer<ulong> recordIds, Modes modes, uint recordSize, uint recordCount, ICryptographicKey key, object state);

        Task<IWriteRecordsResult> StartWriteRecords(byte[] dataBuffer, ulong[] recordIds, Modes modes, uint recordSize, uint recordCount, ICryptographicKey key, object state);

        Task<IDeleteRecordsResult> StartDeleteRecords(IBuffer<ulong> recordIds, uint recordCount, object state);

        Task<IDeleteRecordsResult> StartDeleteRecords(ulong[] recordIds, uint recordCount, object state);

        /// <summary>
        /// Raw reads also fill one RecordMetadata per record, a struct whose layout is shared with
        /// native code.
        /// </summary>
        Task<IReadRawRecordsResult> StartReadRawRecords(IBuffer<byte> dataBuffer, IBuffer<ulong> recordIds, IBuffer<RecordMetadata> metadataBuffer, uint recordSize, uint recordCount, object state = null);

        Task<IReadRawRecordsResult> StartReadRawRecords(byte[] dataBuffer, ulong[] recordIds, RecordMetadata[] metadataBuffer, uint recordSize, uint recordCount, object state);

        /// <summary>
        /// Unlike StartWriteRecords, raw writes take no record size, Modes or key, only the data,
        /// the ids and a RecordMetadata buffer.
        /// </summary>
        Task<IWriteRawRecordsResult> StartWriteRawRecords(IBuffer<byte> dataBuffer, IBuffer<ulong> recordIds, IBuffer<RecordMetadata> metadataBuffer, uint recordCount, object state);

        Task<IWriteRawRecordsResult> StartWriteRawRecords(byte[] dataBuffer, ulong[] recordIds, RecordMetadata[] metadataBuffer, uint recordCount, object state);

        Task<IReadKeysResult> StartReadKeys(IBuffer<ulong> recordIds, IBuffer<byte> keys, uint recordCount, object state = null);

        Task<IReadKeysResult> StartReadKeys(ulong[] recordIds, byte[] keys, uint recordCount, object state);

        /// <summary>
        /// This is the only operation without an array overload.
        /// </summary>
        Task<IReadMetadataResult> StartReadMetadata(IBuffer<ulong> recordIds, IBuffer<RecordRawMetadata> metadata, uint recordCount, object state);

        Task<IMatchKeysResult> StartMatchKeys(IBuffer<byte> keys, IBuffer<ulong> recordIds, uint recordCount, object state);

        Task<IMatchKeysResult> StartMatchKeys(byte[] keys, ulong[] recordIds, uint recordCount, object state);

        /// <summary>
        /// With keys supplied, the result exposes a key buffer through IIncrementRefsResult.Keys;
        /// silent is an extra flag that every overload takes.
        /// </summary>
        Task<IIncrementRefsResult> StartIncrementRefs(IBuffer<ulong> recordIds, IBuffer<byte> keys, uint recordCount, object state, bool silent);

        Task<IIncrementRefsResult> StartIncrementRefs(ulong[] recordIds, byte[] keys, uint recordCount, object state, bool silent);

        Task<IIncrementRefsResult> StartIncrementRefs(IBuffer<ulong> recordIds, uint recordCount, object state, bool silent);

        Task<IIncrementRefsResult> StartIncrementRefs(ulong[] recordIds, uint recordCount, object state, bool silent);
    }
}
