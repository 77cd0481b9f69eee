namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.Phantom
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading.Tasks;

    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Common.Containers.Contracts.Collections;
    using Replay.Core.Contracts.O3E.Phantom;
    using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;

    /// <summary>
    /// Implements the read only mount on top of an O3E volume snapshot reader.
    /// </summary>
    /// <remarks>
    /// This class should not contain any non-generic or platform-specific logic.
    /// </remarks>
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "Why not?")]
    public sealed class O3EBasedReadOnlyMount : IImplementationDependentReadOnlyMount
    {
        #region Fields

        /// <summary>
        /// The reader.
        /// </summary>
        private readonly IO3EVolumeSnapshotReader reader;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="O3EBasedReadOnlyMount"/> class.
        /// </summary>
        /// <param name="reader">
        /// The volume data reader.
        /// </param>
        public O3EBasedReadOnlyMount(IO3EVolumeSnapshotReader reader)
        {
            // The mount takes ownership of the reader, and Dispose below disposes it.
            this.reader = reader;
        }

        #endregion

        /// <summary>
        /// The max block offset.
        /// </summary>
        public ulong MaxBlockOffset => this.reader.GetMaxBlockOffset();

        #region Public Methods and Operators

        /// <summary>
        /// Splits the IOPs into chunks that can be read by the C++ ExtentFile system.
        /// </summary>
        /// <param name="byteOffset">
        /// The byte offset.
        /// </param>
        /// <param name="byteLength">
        /// The byte length.
        /// </param>
        /// <returns>
        /// An enumerable of the chunks
        /// </returns>
        public IEnumerable<Tuple<ulong, uint>> ChunkIop(ulong byteOffset, uint byteLength)
        {
            // Uses the fixed 8 KiB overload, so each chunk is at most 8 MiB and at most 1024
            // blocks.
            return IopChunker.ChunkIop(byteOffset, byteLength);
        }

        /// <summary>
        /// The get allocated blocks.
        /// </summary>
        /// <returns>
        /// The get allocated blocks.
        /// </returns>
        public IBitmap GetAllocatedBlocks()
        {
            // Asks the reader on every call; nothing is cached here.
            return this.reader.GetAllocatedBlocks();
        }

        /// <summary>
        /// Starts a read operation from the C++ object and returns a task that will complete when the read operation has
        /// completed.
        /// </summary>
        /// <param name="dataBuffer">
        /// The buffer to return the data in.
        /// </param>
        /// <param name="byteOffset">
        /// The byte Offset.
        /// </param>
        /// <param name="byteLength">
        /// The byte Length.
        /// </param>
        /// <returns>
        /// A task that will complete when the read operation has completed.
        /// </returns>
        public Task StartRead(IBuffer<byte> dataBuffer, ulong byteOffset, uint byteLength)
        {
            // The reader's Read runs inside a task from Task.Factory.StartNew on the current
            // scheduler. Any exception it throws surfaces through the returned task. dataBuffer is
            // written after this method returns, so it has to stay valid until the task completes.
            return Task.Factory.StartNew(() => this.reader.Read(dataBuffer, byteOffset, byteLength));
        }

        /// <summary>
        /// The dispose.
        /// </summary>
        public void Dispose()
        {
            // Disposes the reader whether or not a StartRead task is still running, so reads have
            // to be awaited first.
            this.reader.Dispose();
        }
        #endregion
    }
}
