/*
 * Pairs an index file reader over IndexEntry records with a data file reader, exposing both as
 * properties that only the class itself can set.
 */
namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage
{
    using System.Diagnostics.CodeAnalysis;
    using Replay.Core.Implementation.Backup;
    using Replay.Core.Implementation.Backup.Reader;

    public class BackupReaderContainer
    {
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "temp")]
        public IIndexFileReader<IndexEntry> IndexReader { get; private set; }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "temp")]
        public IDataFileReader DataReader { get; private set; }
    }
}
