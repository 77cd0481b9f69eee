/*
 * Adapts a file version builder to the snapshot-builder contract. Data is written block by block
 * through StartWrite, custom metadata is read and written by name, and Commit or Flush turns the
 * builder's state into a DvmBasedVolumeSnapshot. Both finishing paths flush the resulting file
 * version before wrapping it. The stored builder must also implement IFileVersionBuilder for
 * StartWrite and IFileVersionBuilderBaseInternal for Flush, otherwise those casts throw
 * InvalidCastException.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Repositories.FileAbstraction;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.Dvm {
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "Why not?")]
    public class DvmBasedVolumeSnapshotBuilder : IImplementationDependentVolumeSnapshotBuilder
    {
        public DvmBasedVolumeSnapshotBuilder(IFileVersionBuilderBase fileVersionBuilder) {
            FileVersionBuilder = fileVersionBuilder;
        }

        /// <summary>
        /// Only this class can set the property. Disposal sets it to null, so derived classes such
        /// as the raw builder cannot use it afterwards.
        /// </summary>
        public IFileVersionBuilderBase FileVersionBuilder {
            get;
            private set;
        }

        public T ReadCustomMetadata<T>(string name) {
            return FileVersionBuilder.ReadCustomMetadata<T>(name);
        }

        public void WriteCustomMetadata<T>(string name, T value) {
            FileVersionBuilder.WriteCustomMetadata(name, value);
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public Task StartWrite(IBuffer<byte> data, ulong blockOffset, uint blockLength) {
            return ((IFileVersionBuilder)FileVersionBuilder).StartWrite(data, blockOffset, blockLength);
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Everytime I explain to you why Dispose should not be called but now I ask you just to leave me alone")]
        public IImplementationDependentVolumeSnapshot Commit(CancellationToken cancellationToken) {
            var commitedSnapshot = (IFileVersionInternal)FileVersionBuilder.Commit();
            commitedSnapshot.Flush();

            return new DvmBasedVolumeSnapshot(commitedSnapshot, null);
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Factory method")]
        public IImplementationDependentVolumeSnapshot Flush(CancellationToken cancellationToken) {
            var commitedSnapshot = (IFileVersionInternal)((IFileVersionBuilderBaseInternal)FileVersionBuilder).Flush();
            commitedSnapshot.Flush();

            return new DvmBasedVolumeSnapshot(commitedSnapshot, null);
        }

        /// <summary>
        /// Disposes the builder once, guarded by _disposed, then nulls the property so later calls
        /// through it fail.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                if (!_disposed) {
                    if (FileVersionBuilder != null) {
                        FileVersionBuilder.Dispose();
                        FileVersionBuilder = null;
                    }

                    _disposed = true;
                }
            }
        }

        private bool _disposed;
    }
}
