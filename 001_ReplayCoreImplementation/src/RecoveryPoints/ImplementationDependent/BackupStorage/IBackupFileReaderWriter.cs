/*
 * Defines a disposable block-level reader and writer for a backup file. Both directions address a
 * region by block offset and length, and Flush is a separate step. Two bitmaps report which blocks
 * are changed and which are allocated.
 */
namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using Common.Containers.Contracts.Buffers;
    using Common.Containers.Contracts.Collections;

    public interface IBackupFileReaderWriter : IDisposable
    {
        ulong MaxBlockOffset { get; }

        /// <summary>
        /// blockOffset is 64-bit and blockLength 32-bit, and WriteData addresses a region with the
        /// same pair; dataBuffer is the byte buffer for the transfer in each case.
        /// </summary>
        void ReadData(ulong blockOffset, uint blockLength, IBuffer<byte> dataBuffer);

        void WriteData(ulong blockOffset, uint blockLength, IBuffer<byte> dataBuffer);

        void Flush();

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "must be a method")]
        IBitmap GetChangedBlocks();

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "must be a method")]
        IBitmap GetAllocatedBlocks();
    }
}
