/*
 * Maps each 8192-byte volume block to a record id through a temporary file of 8-byte slots, one
 * per block, instead of memory. A slot stores the record id plus one, so a zero slot means no
 * entry, and so does any slot past the file's end. The lock serializes every slot read and write
 * because they share one stream position and one read buffer. Holders call Retain and Release, and
 * the release action runs when the count drops to zero or below.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Indexes
{
    /// <summary>
    /// An index entries map kept in a file of the mount map folder: one 8-byte slot per volume block holding the
    /// block's record id plus one (0 marks a block without a record), so a large volume needs no memory for its map.
    /// Reference counted: the release action given by the service runs when the last holder releases it.
    /// </summary>
    public sealed class FileBasedIndexEntriesMap : IIndexEntriesMap
    {
        /// <summary>
        /// Files with this extension in the folder are the ones ClearAllMaps deletes.
        /// </summary>
        private const string MapFileExtension = ".map";
        private const int SlotSize = sizeof(ulong);

        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly object _sync = new object();
        private readonly Action _releaseAction;
        private readonly string _mapFilePath;
        /// <summary>
        /// Reused by each ReadSlot call, which only runs under _sync.
        /// </summary>
        private readonly byte[] _slot = new byte[SlotSize];
        private FileStream _mapFile;
        /// <summary>
        /// Counts blocks whose slot is nonzero. It rises only when an empty slot is filled, and
        /// nothing lowers it.
        /// </summary>
        private long _entriesCount;
        private int _refCount;

        public FileBasedIndexEntriesMap(Action releaseAction, ulong volumeTotalCapacity, string mountMapPath)
        {
            _releaseAction = releaseAction;
            System.IO.Directory.CreateDirectory(mountMapPath);
            // A fresh random name for each map lets several maps share the folder; CreateNew
            // throws rather than overwrite an existing file.
            _mapFilePath = Path.Combine(mountMapPath, Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture) + MapFileExtension);
            // DeleteOnClose removes the file when the stream closes, and FileShare.None keeps
            // other openers out while the map is in use.
            _mapFile = new FileStream(_mapFilePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 64 * 1024, FileOptions.DeleteOnClose);

            // Example: a capacity of 10,000,000 bytes gives ceil(1220.7) = 1221 blocks and a
            // 9768-byte file.
            var blocks = (long)Math.Ceiling((decimal)volumeTotalCapacity / 8192m);
            _mapFile.SetLength(blocks * SlotSize);
        }

        ~FileBasedIndexEntriesMap()
        {
            // Reaching the finalizer means Dispose was not called; Dispose(false) touches no
            // managed object, so the stream is left to its own finalization.
            Logger.Warn(RepositoriesLocalization.IndexEntriesMapIsBeingFinalizedWhenItShouldHaveBeenDisposed);
            Dispose(false);
        }

        /// <summary>
        /// Read atomically because it is raised under _sync but read without it.
        /// </summary>
        public long EntriesCount => Interlocked.Read(ref _entriesCount);

        public int RefCount => Volatile.Read(ref _refCount);

        public ulong this[ulong block]
        {
            get
            {
                ulong recordId;
                if (!TryGetValue(block, out recordId))
                {
                    throw new KeyNotFoundException(string.Format(CultureInfo.InvariantCulture, "Block {0} has no record in the index entries map.", block));
                }

                return recordId;
            }
            set
            {
                lock (_sync)
                {
                    // Only an empty slot raises the count, so replacing an existing entry leaves
                    // EntriesCount unchanged.
                    if (ReadSlot(block) == 0)
                    {
                        _entriesCount++;
                    }

                    // Example: setting block 5 to record 0 writes the value 1 into bytes 40 to 47.
                    WriteSlot(block, value + 1);
                }
            }
        }

        /// <summary>
        /// Removes every map file left in the folder (by a previous run of the Core).
        /// </summary>
        public static void ClearAllMaps(string mountMapPath)
        {
            // A missing or empty path means there is nothing to clear.
            if (string.IsNullOrEmpty(mountMapPath) || !System.IO.Directory.Exists(mountMapPath))
            {
                return;
            }

            foreach (var file in System.IO.Directory.GetFiles(mountMapPath, "*" + MapFileExtension))
            {
                // Each failure is logged and skipped so that the remaining files are still tried;
                // a map this process still has open is held with FileShare.None and fails here.
                try
                {
                    System.IO.File.Delete(file);
                }
                catch (IOException e)
                {
                    Logger.WarnException(e, "Failed to delete index entries map file '{0}'", file);
                }
                catch (UnauthorizedAccessException e)
                {
                    Logger.WarnException(e, "Failed to delete index entries map file '{0}'", file);
                }
            }
        }

        public bool TryGetValue(ulong block, out ulong recordId)
        {
            lock (_sync)
            {
                var slot = ReadSlot(block);
                // Example: a slot holding 8 gives record id 7 and true; a slot holding 0 gives
                // record id 0 and false.
                recordId = slot == 0 ? 0 : slot - 1;
                return slot != 0;
            }
        }

        public bool TryAdd(ulong block, ulong recordId)
        {
            lock (_sync)
            {
                // An existing entry is never overwritten, unlike with the indexer's setter.
                if (ReadSlot(block) != 0)
                {
                    return false;
                }

                WriteSlot(block, recordId + 1);
                _entriesCount++;
                return true;
            }
        }

        public void Retain()
        {
            Interlocked.Increment(ref _refCount);
        }

        public void Release()
        {
            // The release action runs on every drop to zero or below, not only the first; Release
            // itself never disposes the map.
            if (Interlocked.Decrement(ref _refCount) <= 0)
            {
                _releaseAction?.Invoke();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Holding the lock keeps disposal from closing the stream between a slot's
                // positioning and its read or write.
                lock (_sync)
                {
                    if (_mapFile != null)
                    {
                        _mapFile.Dispose();
                        _mapFile = null;
                    }
                }
            }
        }

        private ulong ReadSlot(ulong block)
        {
            ThrowIfDisposed();
            // Example: block 3 starts at byte 24.
            var position = (long)block * SlotSize;
            // A block beyond the file's end reads as empty instead of throwing.
            if (position + SlotSize > _mapFile.Length)
            {
                return 0;
            }

            _mapFile.Position = position;
            var read = 0;
            // FileStream.Read may return fewer bytes than asked, so the loop runs until the slot
            // is full; a zero-byte read means end of file and reads as empty.
            while (read < SlotSize)
            {
                var n = _mapFile.Read(_slot, read, SlotSize - read);
                if (n == 0)
                {
                    return 0;
                }

                read += n;
            }

            // Both BitConverter calls use the machine's byte order, so this matches what WriteSlot
            // wrote.
            return BitConverter.ToUInt64(_slot, 0);
        }

        private void WriteSlot(ulong block, ulong value)
        {
            ThrowIfDisposed();
            // Unlike ReadSlot there is no length check, so a write past the end extends the file.
            _mapFile.Position = (long)block * SlotSize;
            _mapFile.Write(BitConverter.GetBytes(value), 0, SlotSize);
        }

        private void ThrowIfDisposed()
        {
            if (_mapFile == null)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }
    }
}
