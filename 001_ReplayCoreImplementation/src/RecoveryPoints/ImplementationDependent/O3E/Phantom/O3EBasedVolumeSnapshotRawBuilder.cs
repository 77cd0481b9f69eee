/*
 * Exposes raw record writes on a (Phantom) O3E raw builder: writes of data with metadata, of
 * record ids, or of keys with a miss callback go straight to it, as do the key size and the
 * bitmap, while the block-unit StartWrite, metadata, commit and disposal come from the base
 * classes.
 */
namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.Phantom
{
    using System;
    using System.Threading.Tasks;
    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Common.Containers.Contracts.Collections;
    using Replay.Core.Contracts.DedupeVolumeManager;
    using Replay.Core.Contracts.O3E.Phantom;

    /// <summary>
    /// Raw-write front end over a (Phantom) O3E raw builder; every member forwards to it.
    /// </summary>
    public sealed class O3EBasedVolumeSnapshotRawBuilder : O3EBasedVolumeSnapshotBuilder, IO3EBasedVolumeSnapshotRawBuilder
    {
        public O3EBasedVolumeSnapshotRawBuilder(IO3EVolumeSnapshotRawBuilder volumeSnapshotBuilder) : base(volumeSnapshotBuilder) { }

        public uint KeySize => VolumeSnapshotRawBuilder.KeySize;

        public IBitmap SnapshotBitmap => VolumeSnapshotRawBuilder.IndividualSnapshotBitmap;

        /// <summary>
        /// Read through Builder each time, so every member throws ObjectDisposedException after
        /// disposal instead of working on a null builder.
        /// </summary>
        private IO3EVolumeSnapshotRawBuilder VolumeSnapshotRawBuilder { get { return (IO3EVolumeSnapshotRawBuilder)Builder; } }

        /// <summary>
        /// Unlike the base StartWrite, these overloads do not dispose their buffers here; what
        /// becomes of them is up to the raw builder.
        /// </summary>
        public Task StartWrite(IBuffer<byte> data, IBuffer<ulong> blockOffsets, IBuffer<RecordMetadata> meta, uint recordCount)
        {
            return VolumeSnapshotRawBuilder.StartWrite(data, blockOffsets, meta, recordCount);
        }

        public Task StartWriteRecordIds(IBuffer<ulong> recordIds, IBuffer<ulong> blockOffsets, uint recordCount)
        {
            return VolumeSnapshotRawBuilder.StartWriteRecordIds(recordIds, blockOffsets, recordCount);
        }

        /// <summary>
        /// The record state and the callback are handed on unchanged; when the callback runs is
        /// decided by the raw builder.
        /// </summary>
        public Task StartWriteKeys<T>(IBuffer<byte> recordKeys, IBuffer<ulong> blockOffsets, IBuffer<T> recordState, Action<ulong, T, int> cacheMissCallback, uint recordCount) where T : struct
        {
            return VolumeSnapshotRawBuilder.StartWriteKeys(recordKeys, blockOffsets, recordState, cacheMissCallback, recordCount);
        }
    }
}
