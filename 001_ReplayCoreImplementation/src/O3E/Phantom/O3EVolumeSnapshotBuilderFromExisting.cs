using System;
using System.Threading;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E.Phantom
{
    /// <summary>
    /// A transfer that goes on with the builder of an earlier transfer of the volume that broke off: the writes,
    /// custom metadata and commit go to that existing builder, so the blocks it already holds are kept. The builder made
    /// for the new transfer only reserved its snapshot directory; it is not committed, and a directory left with its
    /// in-progress marker is removed by the next load of the repository.
    /// </summary>
    internal class O3EVolumeSnapshotBuilderFromExisting : IO3EVolumeSnapshotBuilderInternal
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IO3EVolumeSnapshotBuilderInternal _newBuilder;
        private readonly IO3EVolumeSnapshotBuilderInternal _existingBuilder;
        private readonly IO3EVolumeSnapshotRegistryInternal _volumeSnapshotRegistry;
        private bool _disposed;

        public O3EVolumeSnapshotBuilderFromExisting(IO3EVolumeSnapshotBuilderInternal newBuilder, IO3EVolumeSnapshotBuilderInternal existingBuilder, IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistry)
        {
            if (newBuilder == null)
                throw new ArgumentNullException("newBuilder");
            if (existingBuilder == null)
                throw new ArgumentNullException("existingBuilder");

            _newBuilder = newBuilder;
            _existingBuilder = existingBuilder;
            _volumeSnapshotRegistry = volumeSnapshotRegistry;
            _logger.Debug("The snapshot builder of an earlier, broken off transfer goes on");
        }

        public void Write(IBuffer buffer, ulong offset, ulong length)
        {
            CheckDisposed();
            _existingBuilder.Write(buffer, offset, length);
        }

        public void Write(IBuffer<byte> buffer, ulong offset, ulong length)
        {
            CheckDisposed();
            _existingBuilder.Write(buffer, offset, length);
        }

        public void SetBitmap(IBitmap bitmap)
        {
            CheckDisposed();
            _existingBuilder.SetBitmap(bitmap);
        }

        public void WriteCustomMetadata<T>(string name, T value)
        {
            CheckDisposed();
            _existingBuilder.WriteCustomMetadata(name, value);
        }

        public T ReadCustomMetadata<T>(string name)
        {
            CheckDisposed();
            return _existingBuilder.ReadCustomMetadata<T>(name);
        }

        public IO3EVolumeSnapshot Commit(CancellationToken cancellationToken)
        {
            CheckDisposed();
            if (_volumeSnapshotRegistry.IsDisposed)
                throw new ObjectDisposedException(O3ELocalization.ObjectDisposed);
            return _existingBuilder.Commit(cancellationToken);
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                _existingBuilder.Dispose();
            }
            GC.SuppressFinalize(this);
        }

        private void CheckDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().Name);
        }
    }
}
