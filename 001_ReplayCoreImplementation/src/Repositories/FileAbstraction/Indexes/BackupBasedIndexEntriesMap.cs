namespace Replay.Core.Implementation.Repositories.FileAbstraction.Indexes
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading;
    using Replay.Core.Implementation.Backup;
    using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage;

    /// <summary>
    /// The index of an archived (backup based) volume snapshot: for each 8192-byte block of the
    /// volume, the index entry of the data file record that holds it (null for a block never
    /// written). Shared by every reader of the snapshot: Retain/Release count the users, and the
    /// release callback (the service's cache) disposes the map when the last one has gone.
    /// Entries are kept in memory; the map path and its free space only bound the map's size.
    /// </summary>
    public sealed class BackupBasedIndexEntriesMap : Replay.Core.Contracts.RecoveryPoints.IIndexEntriesMapBase, IDisposable
    {
        private const long BlockSize = 8192;

        private readonly Action _releaseAction;
        private readonly long _entriesCount;
        private readonly string _mapPath;
        private readonly ICircularBufferFactory _circularBufferFactory;

        private ConcurrentDictionary<ulong, MappedIndexEntryMetadata> _entries;
        private int _refCount;

        public BackupBasedIndexEntriesMap(Action releaseAction, long volumeCapacity, string mapPath, long freeSpaceOnDisk,
            ICircularBufferFactory circularBufferFactory)
        {
            if (volumeCapacity < 0)
            {
                throw new ArgumentOutOfRangeException("volumeCapacity");
            }

            _releaseAction = releaseAction;
            _mapPath = mapPath;
            _circularBufferFactory = circularBufferFactory;

            // Example: a capacity of 10,000,000 bytes gives 1221 blocks.
            _entriesCount = (volumeCapacity + BlockSize - 1) / BlockSize;

            // A map needs at least one block offset per entry at its path.
            if (freeSpaceOnDisk >= 0 && _entriesCount * sizeof(ulong) > freeSpaceOnDisk)
            {
                throw new InvalidOperationException(string.Format(
                    "There is not enough free space at '{0}' for the index map of {1} blocks.", mapPath, _entriesCount));
            }

            _entries = new ConcurrentDictionary<ulong, MappedIndexEntryMetadata>();
        }

        /// <summary>
        /// Gets the number of blocks of the volume (the block offsets are 0 to EntriesCount - 1).
        /// </summary>
        public long EntriesCount
        {
            get { return _entriesCount; }
        }

        /// <summary>
        /// Gets the number of users that retained the map.
        /// </summary>
        public int RefCount
        {
            get { return Volatile.Read(ref _refCount); }
        }

        public string MapPath
        {
            get { return _mapPath; }
        }

        /// <summary>
        /// Gets the entry of the block, or null for a block without data.
        /// </summary>
        public MappedIndexEntryMetadata Get(ulong blockOffset)
        {
            MappedIndexEntryMetadata entry;
            return Entries.TryGetValue(blockOffset, out entry) ? entry : null;
        }

        /// <summary>
        /// Sets (or replaces) the entry of the block.
        /// </summary>
        public void Set(ulong blockOffset, MappedIndexEntryMetadata entry)
        {
            Entries[blockOffset] = entry;
        }

        /// <summary>
        /// Adds the entry of the block only if the block has none yet.
        /// </summary>
        public bool TryAdd(ulong blockOffset, MappedIndexEntryMetadata entry)
        {
            return Entries.TryAdd(blockOffset, entry);
        }

        public int Retain()
        {
            return Interlocked.Increment(ref _refCount);
        }

        /// <summary>
        /// Drops one user and tells the owner, which disposes the map once nobody retains it.
        /// </summary>
        public int Release()
        {
            var refCount = Interlocked.Decrement(ref _refCount);
            if (_releaseAction != null)
            {
                _releaseAction();
            }

            return refCount;
        }

        void Replay.Core.Contracts.RecoveryPoints.IIndexEntriesMapBase.Release()
        {
            Release();
        }

        public void Dispose()
        {
            var entries = Interlocked.Exchange(ref _entries, null);
            if (entries != null)
            {
                entries.Clear();
            }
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
