/*
 * Defines a disposable reader for a backup volume snapshot that reads a range at an offset into a
 * buffer. It also reports the allocated blocks and the highest block offset.
 */
namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using Common.Containers.Contracts.Buffers;
    using Common.Containers.Contracts.Collections;

    public interface IBackupVolumeSnapshotReader : IDisposable
    {
        /// <summary>
        /// The two Read overloads differ only in buffer type, untyped or byte. In both, offset is
        /// 64-bit and length is 32-bit, so one call covers at most uint.MaxValue.
        /// </summary>
        void Read(IBuffer buffer, ulong offset, uint length);

        void Read(IBuffer<byte> buffer, ulong offset, uint length);

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This may be somewhat expensive")]
        IBitmap GetAllocatedBlocks();

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This may be somewhat expensive")]
        ulong GetMaxBlockOffset();
    }
}
