/*
 * Declares a raw mount over backup storage that extends the full read-only raw mount contract with
 * two steps: listing the mapped index entries and reading the data for a given set of them into a
 * byte buffer.
 */
namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Contracts.RecoveryPoints.ImplementationDependent;
    using Core.Implementation.Backup.Reader;
    using Replay.Common.Containers.Contracts.Buffers;

    public interface IBackupBasedReadOnlyRawMount : IImplementationDependentReadOnlyFullRawMount
    {
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "ok")]
        IEnumerable<MappedIndexEntryMetadata> GetMappedIndexEntries();
        
        /// <summary>
        /// The metadata argument has the same element type that GetMappedIndexEntries yields, so
        /// its results can be passed back here, whole or filtered.
        /// </summary>
        void Read(IBuffer<byte> dataBuffer, IEnumerable<MappedIndexEntryMetadata> metadataBuffer);
    }
}
