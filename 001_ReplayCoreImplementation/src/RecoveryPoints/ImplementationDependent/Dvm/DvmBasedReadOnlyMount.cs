/*
 * Wraps an IFileVersionReader as a read-only mount and forwards each query to it: the block bound,
 * splitting a byte range into chunks, the allocated-block bitmap and asynchronous reads into a
 * caller buffer. The mount takes ownership of the reader and disposes it once. After disposal the
 * field is null, so the mount must not be used again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.Dvm {
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "Why not?")]
    public class DvmBasedReadOnlyMount : IImplementationDependentReadOnlyMount
    {
        public DvmBasedReadOnlyMount(IFileVersionReader fileVersionReader) {
            _fileVersionReader = fileVersionReader;
        }

        public ulong MaxBlockOffset {
            get {
                return _fileVersionReader.MaxBlockOffset;
            }
        }

        public IEnumerable<Tuple<ulong, uint>> ChunkIop(ulong byteOffset, uint byteLength) {
            return _fileVersionReader.ChunkIop(byteOffset, byteLength);
        }

        public IBitmap GetAllocatedBlocks() {
            return _fileVersionReader.GetAllocatedBlocks();
        }

        /// <summary>
        /// Starts the read and returns without waiting, so the caller must await the task before
        /// using dataBuffer.
        /// </summary>
        public Task StartRead(IBuffer<byte> dataBuffer, ulong byteOffset, uint byteLength) {
            return _fileVersionReader.StartRead(dataBuffer, byteOffset, byteLength);
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path does any work. The _disposed flag makes repeated calls no-ops,
        /// and nulling the field means the reader is disposed once even if a subclass override
        /// calls in again.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                if (!_disposed) {
                    if (_fileVersionReader != null) {
                        _fileVersionReader.Dispose();
                        _fileVersionReader = null;
                    }

                    _disposed = true;
                }
            }
        }

        private IFileVersionReader _fileVersionReader;
        private bool _disposed;
    }
}
