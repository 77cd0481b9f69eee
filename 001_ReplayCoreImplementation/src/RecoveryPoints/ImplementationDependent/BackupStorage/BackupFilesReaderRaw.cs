using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Backup.Reader;
using Replay.Core.Implementation.BackupStorage;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage
{
    /// <summary>
    /// Reads the records of an archived snapshot as they are stored (still compressed and
    /// encrypted): the index entries of its blocks, and the records those entries point at, one
    /// after another into the caller's buffer. The map of the index entries is retained while the
    /// reader lives.
    /// </summary>
    public sealed class BackupFilesReaderRaw : IBackupFileReaderRaw
    {
        private readonly BackupBasedVolumeSnapshot _snapshot;
        private readonly BackupLocationCollection _backupLocationCollection;

        private BackupBasedIndexEntriesMap _indexEntriesMap;
        private IList<IDataFileReader> _dataReaders;

        public BackupFilesReaderRaw(BackupBasedVolumeSnapshot snapshot, BackupLocationCollection backupLocationCollection)
        {
            _snapshot = snapshot;
            _backupLocationCollection = backupLocationCollection;
        }

        [ExternalDependency]
        public IIndexEntriesMapService IndexEntriesMapService { get; set; }

        [ExternalDependency]
        public IBackupBasedVolumeSnapshotHelperFactory SnapshotHelperFactory { get; set; }

        public ulong MaxBlockOffset
        {
            // As in BackupFilesReaderWriter: one less than the number of blocks.
            get { return (ulong)_indexEntriesMap.EntriesCount - 1; }
        }

        [InitializationMethod]
        public void Initialize()
        {
            _indexEntriesMap = IndexEntriesMapService.GetAndRetainBackupBasedMap(_snapshot, false, false);
            _dataReaders = SnapshotHelperFactory.Create().CreateDataFileReaders(_snapshot, false, _backupLocationCollection);
        }

        /// <summary>
        /// Gets the index entries of the allocated blocks, in block order.
        /// </summary>
        public IEnumerable<MappedIndexEntryMetadata> GetMappedIndexEntries()
        {
            for (ulong block = 0; block < (ulong)_indexEntriesMap.EntriesCount; block++)
            {
                var entry = _indexEntriesMap.Get(block);
                if (entry != null)
                {
                    yield return entry;
                }
            }
        }

        /// <summary>
        /// Reads the stored records of the entries one after another into the buffer.
        /// </summary>
        public void Read(IBuffer<byte> dataBuffer, IEnumerable<MappedIndexEntryMetadata> metadataBuffer)
        {
            if (dataBuffer == null)
            {
                throw new ArgumentNullException("dataBuffer");
            }

            if (metadataBuffer == null)
            {
                throw new ArgumentNullException("metadataBuffer");
            }

            uint position = 0;
            foreach (var entry in metadataBuffer)
            {
                var size = entry.RecordMetadata.Size;
                if (position + size > dataBuffer.Length)
                {
                    throw new ArgumentException("The buffer is too small for the records to read.", "dataBuffer");
                }

                using (var subset = new SubsetBuffer<byte>(dataBuffer, position, size, false))
                {
                    _dataReaders[entry.DataFileNumber].ReadRecord(entry.FileLocation.Offset, subset, size);
                }

                position += size;
            }
        }

        public void Dispose()
        {
            if (_dataReaders != null)
            {
                foreach (var reader in _dataReaders)
                {
                    reader.Dispose();
                }

                _dataReaders = null;
            }

            if (_indexEntriesMap != null)
            {
                _indexEntriesMap.Release();
                _indexEntriesMap = null;
            }
        }
    }
}
