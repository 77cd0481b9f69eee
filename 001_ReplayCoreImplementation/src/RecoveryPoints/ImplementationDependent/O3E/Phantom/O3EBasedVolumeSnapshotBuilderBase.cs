namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.Phantom
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;
    using Replay.Core.Contracts.O3E.Phantom;
    using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;

    /// <summary>
    /// The part of a snapshot builder of a (Phantom) O3E repository that does not depend on how blocks are written:
    /// custom metadata, commit and disposal, all passed to the O3E volume snapshot builder.
    /// </summary>
    public abstract class O3EBasedVolumeSnapshotBuilderBase : IImplementationDependentVolumeSnapshotBuilderBase
    {
        private bool _disposed;

        protected O3EBasedVolumeSnapshotBuilderBase(IO3EVolumeSnapshotBuilderBase volumeSnapshotBuilder)
        {
            if (volumeSnapshotBuilder == null)
            {
                throw new ArgumentNullException("volumeSnapshotBuilder");
            }

            VolumeSnapshotBuilder = volumeSnapshotBuilder;
        }

        /// <summary>
        /// The O3E builder the snapshot is written through (a later transfer of the volume may go on with it); null
        /// once this builder is disposed.
        /// </summary>
        public IO3EVolumeSnapshotBuilderBase VolumeSnapshotBuilder { get; private set; }

        public T ReadCustomMetadata<T>(string name)
        {
            return Builder.ReadCustomMetadata<T>(name);
        }

        public void WriteCustomMetadata<T>(string name, T value)
        {
            Builder.WriteCustomMetadata(name, value);
        }

        /// <summary>
        /// Commits the O3E snapshot and returns it wrapped; the caller owns (and disposes) the result.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Factory method")]
        public IImplementationDependentVolumeSnapshot Commit(CancellationToken cancellationToken)
        {
            return new O3EBasedVolumeSnapshot(Builder.Commit(cancellationToken));
        }

        /// <summary>
        /// An O3E snapshot cannot be made readable before it is committed, so this always throws
        /// <see cref="NotSupportedException"/>.
        /// </summary>
        public IImplementationDependentVolumeSnapshot Flush(CancellationToken cancellationToken)
        {
            throw new NotSupportedException("An O3E volume snapshot is readable only once it is committed");
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                if (VolumeSnapshotBuilder != null)
                {
                    VolumeSnapshotBuilder.Dispose();
                    VolumeSnapshotBuilder = null;
                }

                _disposed = true;
            }
        }

        protected IO3EVolumeSnapshotBuilderBase Builder
        {
            get
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }

                return VolumeSnapshotBuilder;
            }
        }
    }
}
