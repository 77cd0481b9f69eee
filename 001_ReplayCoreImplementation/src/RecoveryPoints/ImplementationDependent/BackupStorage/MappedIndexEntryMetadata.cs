namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage
{
    using Replay.Core.Implementation.Backup;

    /// <summary>
    /// An index entry of a backup together with the data file its record is in.
    /// </summary>
    public class MappedIndexEntryMetadata : IndexEntryMetadata
    {
        /// <summary>
        /// Gets or sets the index of the reader of the data file that holds the record (negative for the files of
        /// the writable version and of the previous writes).
        /// </summary>
        public int DataFileNumber { get; set; }
    }
}
