using System;
using System.Collections.Concurrent;
using System.Threading;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Backup;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Indexes
{
    /// <summary>
    /// The index entries of an archived (backup-based) volume image: for each volume block, where its data lies in the
    /// archive's data files. EntriesCount is the number of block slots of the volume, so a reader can walk every block;
    /// Get gives null for a block without data. Reference counted like the file-based map.
    /// </summary>
    public sealed class BackupBasedIndexEntriesMap : IIndexEntriesMapBase, IDisposable
    {
        private const long BlockSize = 8192;

        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly Action _releaseAction;
        private readonly long _slotCount;
        private readonly string _mountMapPath;
        private readonly long _freeSpaceOnDisk;
        private readonly ICircularBufferFactory _circularBufferFactory;
        private ConcurrentDictionary<ulong, MappedIndexEntryMetadata> _entries = new ConcurrentDictionary<ulong, MappedIndexEntryMetadata>();
        private int _refCount;

        public BackupBasedIndexEntriesMap(Action releaseAction, long volumeTotalCapacity, string mountMapPath, long freeSpaceOnDisk, ICircularBufferFactory circularBufferFactory)
        {
            _releaseAction = releaseAction;
            _slotCount = (volumeTotalCapacity + BlockSize - 1) / BlockSize;
            _mountMapPath = mountMapPath;
            _freeSpaceOnDisk = freeSpaceOnDisk;
            _circularBufferFactory = circularBufferFactory;
            Logger.Debug("Index entries map of {0} blocks (map folder '{1}', {2} bytes free)", _slotCount, _mountMapPath, _freeSpaceOnDisk);
        }

        /// <summary>
        /// Gets the number of block slots of the volume (blocks of 8192 bytes, rounded up).
        /// </summary>
        public long EntriesCount => _slotCount;

        public int RefCount => Volatile.Read(ref _refCount);

        public MappedIndexEntryMetadata Get(ulong block)
        {
            MappedIndexEntryMetadata entry;
            return Entries.TryGetValue(block, out entry) ? entry : null;
        }

        public void Set(ulong block, MappedIndexEntryMetadata entry)
        {
            Entries[block] = entry;
        }

        public bool TryAdd(ulong block, MappedIndexEntryMetadata entry)
        {
            return Entries.TryAdd(block, entry);
        }

        public void Retain()
        {
            Interlocked.Increment(ref _refCount);
        }

        public void Release()
        {
            if (Interlocked.Decrement(ref _refCount) < 1)
            {
                _releaseAction?.Invoke();
            }
        }

        public void Dispose()
        {
            _entries = null;
        }

        private ConcurrentDictionary<ulong, MappedIndexEntryMetadata> Entries
        {
            get
            {
                var entries = _entries;
                if (entries == null)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }

                return entries;
            }
        }
    }
}
