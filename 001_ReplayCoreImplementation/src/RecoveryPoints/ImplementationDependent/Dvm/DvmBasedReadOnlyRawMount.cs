/*
 * Wraps an IFileVersionRawReader as a read-only raw mount and forwards each member to it:
 * record-level raw reads with their metadata, key reads, the allocated-block bitmap and the index
 * that maps block offsets to record ids. It owns the reader and disposes it exactly once.
 * DvmBasedReadOnlyFullRawMount derives from it without changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.Dvm {
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "Why not?")]
    public class DvmBasedReadOnlyRawMount : IImplementationDependentReadOnlyRawMount
    {
        public DvmBasedReadOnlyRawMount(IFileVersionRawReader fileVersionRawReader) {
            _fileVersionRawReader = fileVersionRawReader;
        }

        public ulong MaxBlockOffset {
            get {
                return _fileVersionRawReader.MaxBlockOffset;
            }
        }

        public uint KeySize {
            get {
                return _fileVersionRawReader.KeySize;
            }
        }

        /// <summary>
        /// Fills dataBuffer and metadataBuffer for the first recordCount ids in recordIds. The uint
        /// result is whatever the reader reports, and the task must complete before the buffers are
        /// read.
        /// </summary>
        public Task<uint> StartReadRawRecords(IBuffer<byte> dataBuffer, IBuffer<ulong> recordIds,
                                               IBuffer<RecordMetadata> metadataBuffer, uint recordCount) {
            return _fileVersionRawReader.StartReadRawRecords(dataBuffer, recordIds, metadataBuffer, recordCount);
        }

        public Task StartReadKeys(IBuffer<ulong> recordsToRead, IBuffer<byte> keys, uint recordCount) {
            return _fileVersionRawReader.StartReadKeys(recordsToRead, keys, recordCount);
        }

        public IBitmap GetAllocatedBlocks() {
            return _fileVersionRawReader.GetAllocatedBlocks();
        }

        /// <summary>
        /// Yields the whole index lazily as pairs. VolumeImageIndexRebuilder consumes the same
        /// reader call and treats Item1 as the block offset and Item2 as the record id.
        /// </summary>
        public IEnumerable<Tuple<ulong, ulong>> GetIndexEntries() {
            return _fileVersionRawReader.GetIndexEntries();
        }

        /// <summary>
        /// This windowed overload returns a materialized list of ulong values instead of a lazy
        /// sequence of pairs.
        /// </summary>
        public IList<ulong> GetIndexEntries(ulong offset, uint count) {
            return _fileVersionRawReader.GetIndexEntries(offset, count);
        }

        public void ReadIndexEntry(ulong blockOffset, out ulong recordId) {
            _fileVersionRawReader.ReadIndexEntry(blockOffset, out recordId);
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Uses the same once-only disposal as DvmBasedReadOnlyMount: the flag and the nulled field
        /// keep the reader from being disposed twice.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                if (!_disposed) {
                    if (_fileVersionRawReader != null) {
                        _fileVersionRawReader.Dispose();
                        _fileVersionRawReader = null;
                    }

                    _disposed = true;
                }
            }
        }

        private IFileVersionRawReader _fileVersionRawReader;
        private bool _disposed;
    }
}
