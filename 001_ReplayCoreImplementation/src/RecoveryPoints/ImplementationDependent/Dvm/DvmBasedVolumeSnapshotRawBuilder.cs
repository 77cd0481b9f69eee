/*
 * Extends the snapshot builder with record-level writes: raw data with metadata, record ids and
 * keys, each mapped to block offsets. Every call casts the inherited builder to
 * IFileVersionRawBuilder, so the builder passed in must implement that interface. Disposal is left
 * entirely to the base class.
 */
using System;
using System.Threading.Tasks;

using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.Dvm {
    public sealed class DvmBasedVolumeSnapshotRawBuilder : DvmBasedVolumeSnapshotBuilder, IImplementationDependentVolumeSnapshotRawBuilder
    {
        public DvmBasedVolumeSnapshotRawBuilder(IFileVersionBuilderBase fileVersionRawBuilder)
            : base(fileVersionRawBuilder) {
        }

        public uint KeySize {
            get {
                return FileVersionBuilder.KeySize; 
            }
        }

        /// <summary>
        /// The cast is re-evaluated on each access. After disposal the inherited property is null,
        /// and casting null yields null.
        /// </summary>
        private IFileVersionRawBuilder FileVersionRawBuilder {
            get {
                return (IFileVersionRawBuilder)FileVersionBuilder;
            }
        }

        public Task StartWrite(IBuffer<byte> data, IBuffer<ulong> blockOffsets, IBuffer<RecordMetadata> meta, uint recordCount) {
            return FileVersionRawBuilder.StartWrite(data, blockOffsets, meta, recordCount);
        }

        public Task StartWriteRecordIds(IBuffer<ulong> recordIds, IBuffer<ulong> blockOffsets, uint recordCount) {
            return FileVersionRawBuilder.StartWriteRecordIds(recordIds, blockOffsets, recordCount);
        }

        /// <summary>
        /// The generic recordState buffer and cacheMissCallback pass through untouched. The raw
        /// builder supplies the callback's ulong, T and int arguments.
        /// </summary>
        public Task StartWriteKeys<T>(IBuffer<byte> recordKeys, IBuffer<ulong> blockOffsets, IBuffer<T> recordState,
                                      Action<ulong, T, int> cacheMissCallback, uint recordCount) where T : struct {
            return FileVersionRawBuilder.StartWriteKeys(recordKeys, blockOffsets, recordState, cacheMissCallback, recordCount);
        }

        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
        }
    }
}
