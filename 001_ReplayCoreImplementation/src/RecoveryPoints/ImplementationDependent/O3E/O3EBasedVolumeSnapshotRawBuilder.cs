/*
 * Extends the block-based builder with raw record writes that go straight to an
 * IO3EVolumeSnapshotRawBuilder. The builder given to the constructor must implement that raw
 * interface. The cast happens on each use of a raw member rather than at construction, so a
 * mismatch surfaces as InvalidCastException on the first raw call.
 */
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.DedupeVolumeManager;
using System;
using System.Threading.Tasks;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E
{
    public sealed class O3EBasedVolumeSnapshotRawBuilder : O3EBasedVolumeSnapshotBuilder, IO3EBasedVolumeSnapshotRawBuilder
    {
        public O3EBasedVolumeSnapshotRawBuilder(IO3EVolumeSnapshotBuilder volumeSnapshotBuilder) : base(volumeSnapshotBuilder) { }

        /// <summary>
        /// Both are read through the raw builder on every access, not cached.
        /// </summary>
        public uint KeySize => VolumeSnapshotRawBuilder.KeySize;
        public IBitmap SnapshotBitmap => VolumeSnapshotRawBuilder.IndividualSnapshotBitmap;

        private IO3EVolumeSnapshotRawBuilder VolumeSnapshotRawBuilder { get { return (IO3EVolumeSnapshotRawBuilder)VolumeSnapshotBuilder; } }

        /// <summary>
        /// Unlike the inherited block-based StartWrite, these overloads do not dispose their
        /// buffers here; that is left to the raw builder.
        /// </summary>
        public Task StartWrite(IBuffer<byte> data, IBuffer<ulong> blockOffsets, IBuffer<RecordMetadata> meta, uint recordCount)
        {
            return VolumeSnapshotRawBuilder.StartWrite(data, blockOffsets, meta, recordCount);
        }

        public Task StartWriteRecordIds(IBuffer<ulong> recordIds, IBuffer<ulong> blockOffsets, uint recordCount)
        {
            return VolumeSnapshotRawBuilder.StartWriteRecordIds(recordIds, blockOffsets, recordCount);
        }

        public Task StartWriteKeys<T>(IBuffer<byte> recordKeys, IBuffer<ulong> blockOffsets, IBuffer<T> recordState, Action<ulong, T, int> cacheMissCallback, uint recordCount) where T : struct
        {
            return VolumeSnapshotRawBuilder.StartWriteKeys(recordKeys, blockOffsets, recordState, cacheMissCallback, recordCount);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
