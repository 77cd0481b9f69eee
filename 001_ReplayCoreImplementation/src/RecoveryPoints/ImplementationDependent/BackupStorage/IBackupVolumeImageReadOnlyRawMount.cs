/*
 * Declares the read-only raw mount of a backup volume image, which lists mapped index entries and
 * reads their data into a byte buffer. Unlike IBackupBasedReadOnlyRawMount, it extends no other
 * interface and is not disposable.
 */
namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Core.Implementation.Backup.Reader;
    using Replay.Common.Containers.Contracts.Buffers;

    public interface IBackupVolumeImageReadOnlyRawMount
    {
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "no")]
        IEnumerable<MappedIndexEntryMetadata> GetMappedIndexEntries();

        void Read(IBuffer<byte> dataBuffer, IEnumerable<MappedIndexEntryMetadata> metadataBuffer);
    }
}
