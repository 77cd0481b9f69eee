/*
 * Keeps one shared object per open RPFS file of a volume, in a dictionary keyed by file id and
 * guarded by a single lock. Create and Open hand out the object and add a reference. A file's
 * Dispose comes back through ReleaseFile, which takes one reference away and closes the native
 * file when none are left. DeleteFile refuses files that someone still holds, and CloseAll empties
 * the dictionary and closes what was in it.
 */
namespace Replay.Core.Implementation.DedupeVolumeManager
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Contracts.DedupeVolumeManager;
    using Replay.Localization.Base.Contracts;
    using Replay.Logging;

    /// <summary>
    /// The RPFS of a dedupe volume. An open file is shared: opening it again hands out the same
    /// object with one more reference, and the native file is closed when the last reference is
    /// released, or when the volume closes every file before it unmounts.
    /// </summary>
    internal sealed class RecoveryPointFileSystem : IRecoveryPointFileSystemInternal
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IDedupeVolumeInternal _volume;
        private readonly IRpfsFileFactory _fileFactory;
        private readonly Dictionary<ulong, IRpfsFileInternal> _openFiles = new Dictionary<ulong, IRpfsFileInternal>();
        private readonly object _lock = new object();

        public RecoveryPointFileSystem(IDedupeVolumeInternal volume, IRpfsFileFactory fileFactory)
        {
            _volume = volume;
            _fileFactory = fileFactory;
        }

        public IRpfsFile Create(ulong size)
        {
            // The factory runs before the lock is taken. If the new id is already in the
            // dictionary, the new file is closed and an exception is thrown, so the object already
            // handed out stays the only one for that id.
            var file = _fileFactory.Create(_volume, this, size);
            lock (_lock)
            {
                if (_openFiles.ContainsKey(file.Id))
                {
                    file.Close();
                    throw new InvalidOperationException(SafeFormatter.Format(
                        DedupeVolumeManagerLocalization.Culture, DedupeVolumeManagerLocalization.ElementWithKeyAlreadyExistsInTheRpfsCache, file.Id));
                }

                _openFiles.Add(file.Id, file);
                file.AddReference();
                return file;
            }
        }

        public IRpfsFile Open(ulong fileId)
        {
            lock (_lock)
            {
                IRpfsFileInternal file;
                if (!_openFiles.TryGetValue(fileId, out file))
                {
                    // Opened only on first use; later Opens of the same id get the cached object.
                    // Three Opens therefore give one native open and a reference count of 3.
                    file = _fileFactory.Open(_volume, this, fileId);
                    _openFiles.Add(fileId, file);
                }

                file.AddReference();
                return file;
            }
        }

        public void DeleteFile(ulong fileId)
        {
            lock (_lock)
            {
                IRpfsFileInternal file;
                if (_openFiles.TryGetValue(fileId, out file))
                {
                    // Deleting needs every reference released. The entry is removed from the
                    // dictionary before the delete, so no later Open finds it.
                    if (file.ReferenceCount > 0)
                    {
                        throw new InvalidOperationException(DedupeVolumeManagerLocalization.CannotDeleteRpfsFileInUseByOtherCallersException);
                    }

                    _openFiles.Remove(fileId);
                }
                else
                {
                    // A file that is not currently open is opened just to be deleted, then closed
                    // in the finally block whether Delete succeeds or not.
                    file = _fileFactory.Open(_volume, this, fileId);
                }

                try
                {
                    file.Delete();
                }
                finally
                {
                    file.Close();
                }
            }
        }

        public void ReleaseFile(IRpfsFileInternal file)
        {
            lock (_lock)
            {
                // Only the release that brings the count to zero removes the entry. Close runs
                // outside the lock after the entry is gone, so an Open of the same id during the
                // close gets a new object from the factory.
                if (file.RemoveReference() > 0)
                {
                    return;
                }

                _openFiles.Remove(file.Id);
            }

            file.Close();
        }

        /// <summary>
        /// Closes every open file. The volume calls this while it holds all its operation slots, so
        /// no read or write can be running.
        /// </summary>
        public void CloseOpenRpfsFiles()
        {
            // Throws, naming the count, unless the volume's operation lock count is exactly zero.
            if (_volume.OperationLockCount != 0)
            {
                throw new InvalidOperationException(SafeFormatter.Format(
                    DedupeVolumeManagerLocalization.Culture,
                    DedupeVolumeManagerLocalization.CloseOpenRpfsFilesMethodWasCalledWithWrongLockCount,
                    _volume.OperationLockCount));
            }

            CloseAll();
        }

        public void Dispose()
        {
            CloseAll();
        }

        private void CloseAll()
        {
            List<IRpfsFileInternal> files;
            lock (_lock)
            {
                // The list is copied and the dictionary cleared under the lock, then the files are
                // closed outside it. Files that callers still reference are only logged, not
                // tracked further.
                files = _openFiles.Values.ToList();
                _openFiles.Clear();
            }

            foreach (var file in files)
            {
                if (file.ReferenceCount > 0)
                {
                    _logger.Warn("Closing RPFS file {0} that still has {1} reference(s)", file.Id, file.ReferenceCount);
                }

                file.Close();
            }
        }
    }
}
