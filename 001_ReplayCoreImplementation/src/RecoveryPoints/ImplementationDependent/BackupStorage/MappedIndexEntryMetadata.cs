namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage
{
    using System;
    using Replay.Core.Implementation.Backup;

    /// <summary>
    /// An index entry of a backup together with the data file its record is in. Entries order by that data file, then by
    /// the record's offset in it, as the reader reads them.
    /// </summary>
    public class MappedIndexEntryMetadata : IndexEntryMetadata, IComparable<MappedIndexEntryMetadata>
    {
        /// <summary>
        /// Gets or sets the index of the reader of the data file that holds the record (negative for the files of
        /// the writable version and of the previous writes).
        /// </summary>
        public int DataFileNumber { get; set; }

        public int CompareTo(MappedIndexEntryMetadata other)
        {
            var byFile = DataFileNumber.CompareTo(other.DataFileNumber);
            return byFile != 0 ? byFile : FileLocation.Offset.CompareTo(other.FileLocation.Offset);
        }
    }
}
