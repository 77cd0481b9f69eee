/*
 * Defines a disposable raw reader over a backup file that exposes its highest block offset, lists
 * the mapped index entries, and reads the data for given entries into a byte buffer.
 */
namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Backup.Reader;
    using Replay.Common.Containers.Contracts.Buffers;

    public interface IBackupFileReaderRaw : IDisposable
    {
        ulong MaxBlockOffset { get; }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "no")]
        IEnumerable<MappedIndexEntryMetadata> GetMappedIndexEntries();

        void Read(IBuffer<byte> dataBuffer, IEnumerable<MappedIndexEntryMetadata> metadataBuffer);
    }
}
