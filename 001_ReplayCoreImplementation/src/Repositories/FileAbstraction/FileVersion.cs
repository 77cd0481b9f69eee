/*
 * Represents one stored version of a repository file and keeps its specification, parent link,
 * child links and custom metadata in step with the recovery point file system. The specification
 * must exist before most members are used: CreateNewUncommitted builds it, Load reads it from the
 * version's own RPFS file, or the Specification setter assigns it, and the property getters
 * dereference it. Changes to the specification stay in memory until Flush saves them and raises
 * Updated. Custom metadata sits in the specification until its first write, then moves to a
 * dedicated RPFS file and is cached. Purge removes the files at once, Delete passes the version to
 * the repository cleaner, and both raise Deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.FileAbstraction;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories.FileAbstraction
{
    /// <summary>
    /// One version of a repository file. Its specification is kept in its own RPFS file (whose id
    /// is the version number), its custom metadata in a second RPFS file and its record ids in an
    /// index file; parent and children are the versions it depends on and that depend on it.
    /// </summary>
    public class FileVersion : IFileVersionInternal, ICustomMetadataReader, ICustomMetadataWriter
    {
        /// <summary>
        /// One logger shared by every instance; it records failed creations, failed cleanups and
        /// failed deletions.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IDvmRepositoryInternal _repository;
        private readonly ulong _rpfsFileId;
        /// <summary>
        /// Serializes custom metadata reads and writes. WriteCustomMetadata may call Flush while
        /// holding it, so this lock is taken before the specification lock.
        /// </summary>
        private readonly object _customMetadataLock = new object();
        /// <summary>
        /// Holds the in-memory child objects and is also their lock; the numbers persisted for them
        /// are kept separately in the specification's ChildVersionNumbers.
        /// </summary>
        private readonly List<IFileVersionInternal> _children = new List<IFileVersionInternal>();
        private IFileInternal _file;
        private ulong _baseRpfsFileId;
        /// <summary>
        /// Null until created, loaded or assigned. The object also serves as the lock for its
        /// collections and for Flush.
        /// </summary>
        private FileVersionSpecification _specification;
        private IFileVersionInternal _parent;
        /// <summary>
        /// Caches metadata read from the dedicated metadata file with the normal type model; it is
        /// null until first read and cleared by Dispose.
        /// </summary>
        private CustomMetadataDictionary _customMetadata;
        /// <summary>
        /// Volatile, so a thread reading IsDeleted sees the flag that OnDeleted set on another
        /// thread.
        /// </summary>
        private volatile bool _isDeleted;
        /// <summary>
        /// An int, so Interlocked.Exchange can switch it from 0 to 1 exactly once across threads.
        /// </summary>
        private int _isHandedToCleaner;

        public FileVersion(IDvmRepositoryInternal repository, IFile file, ulong rpfsFileId, ulong baseRpfsFileId)
        {
            _repository = repository;
            _file = (IFileInternal)file;
            _rpfsFileId = rpfsFileId;
            _baseRpfsFileId = baseRpfsFileId;
        }

        public event Action<IFileVersionInternal> Deleted;

        public event EventHandler<FileVersionUpdatedEventArgs> Updated;

        public bool IsDeleted
        {
            get { return _isDeleted; }
        }

        public IDvmRepositoryInternal Repository
        {
            get { return _repository; }
        }

        public IRepositoryFileSystem RepositoryFileSystem
        {
            get { return _repository.FileSystemInternal; }
        }

        /// <summary>
        /// Set directly when the version is loaded from the repository file system cache instead
        /// of its RPFS file.
        /// </summary>
        public FileVersionSpecification Specification
        {
            get { return _specification; }
            set { _specification = value; }
        }

        public IFileInternal File
        {
            get { return _file; }
        }

        public ulong BaseRpfsFileId
        {
            get { return _baseRpfsFileId; }
        }

        public ulong Number
        {
            get { return _rpfsFileId; }
        }

        public IFileVersion ParentVersion
        {
            get { return _parent; }
        }

        public IEnumerable<IFileVersion> ChildVersions
        {
            get
            {
                lock (_children)
                {
                    // Returns a copy made under the lock, so callers can enumerate while children
                    // are added or removed.
                    return _children.ToList();
                }
            }
        }

        public DateTimeOffset Created
        {
            get { return _specification.Created; }
        }

        public DateTimeOffset Modified
        {
            get { return _specification.Modified; }
        }

        /// <summary>
        /// Size and VersionSize both return the specification's VersionSize.
        /// </summary>
        public ulong Size
        {
            get { return _specification.VersionSize; }
        }

        public ulong VersionSize
        {
            get { return _specification.VersionSize; }
        }

        public ulong TotalCapacity
        {
            get { return _specification.TotalCapacity; }
        }

        public bool IsCompressed
        {
            get { return _specification.IsCompressed; }
        }

        public bool IsDeduplicated
        {
            get { return _specification.IsDeduped; }
        }

        public string EncryptionKeyId
        {
            get { return _specification.EncryptionKeyId; }
        }

        public bool IsCommitted
        {
            get { return _specification.Committed; }
        }

        public FileVersionStatus Status
        {
            // A version without a parent, whose ParentNumber equals NullVersionNumber, is reported
            // as Protected; every other version reports None.
            get { return _specification.ParentNumber == FileVersionSpecification.NullVersionNumber ? FileVersionStatus.Protected : FileVersionStatus.None; }
        }

        /// <summary>
        /// Creates the RPFS file and, unless one is given, the index file of a new version, writes
        /// its specification uncommitted and links it under its parent version of the same file.
        /// </summary>
        public static IFileVersionInternal CreateNewUncommitted(IDvmRepositoryInternal repository, IFileInternal file, FileVersionCreationParameters creationParameters)
        {
            // Created falls back to the current UTC time. IsEncrypted follows the key id, so a
            // null or empty EncryptionKeyId gives false and any other value gives true.
            var parameters = creationParameters.Parameters;
            var specification = new FileVersionSpecification
            {
                ParentNumber = creationParameters.ParentVersionNumber,
                Created = creationParameters.Created ?? DateTimeOffset.UtcNow,
                IsDeduped = parameters.EnableDedupe,
                IsCompressed = parameters.EnableCompression,
                IsEncrypted = !string.IsNullOrEmpty(parameters.EncryptionKeyId),
                EncryptionKeyId = parameters.EncryptionKeyId,
                TotalCapacity = parameters.TotalCapacity,
                VersionSize = parameters.VersionSize,
                Committed = false
            };

            ulong rpfsFileId;
            // The RPFS file is created and disposed at once only to obtain its id, which becomes
            // the version number.
            using (var rpfsFile = repository.Volume.RecoveryPointFileSystem.Create(0))
            {
                rpfsFileId = rpfsFile.Id;
            }

            // Set only when this call creates the index, so cleanup deletes its own index and
            // leaves a caller-supplied one in place.
            var createdIndex = false;
            try
            {
                if (creationParameters.IndexFileId.HasValue)
                {
                    specification.IndexRpfsFileId = creationParameters.IndexFileId.Value;
                }
                else
                {
                    specification.IndexRpfsFileId = repository.FileVersionIndexManager.CreateIndexFile(specification);
                    createdIndex = true;
                }

                // The base id starts at 0, and the specification is assigned directly because
                // there is no file yet to load it from.
                var version = new FileVersion(repository, file, rpfsFileId, 0) { _specification = specification };
                // Saves the uncommitted specification before linking. No handler can be subscribed
                // to Updated yet, because the object was just created.
                version.Flush();

                // The parent is looked up by number among the file's versions. If none matches,
                // for example when ParentNumber is NullVersionNumber, the new version stays
                // unlinked. Passing false keeps the ParentNumber already in the specification, and
                // the parent's new child number is not flushed here.
                var parent = file.Versions.OfType<IFileVersionInternal>()
                    .FirstOrDefault(x => x.Number == specification.ParentNumber);
                if (parent != null)
                {
                    version.SetParent(parent, false);
                    parent.AddChildVersion(version);
                }

                return version;
            }
            catch (Exception exception)
            {
                // Cleanup runs before the rethrow. A cleanup failure is only logged, so the caller
                // still receives the original exception.
                _logger.ErrorException(exception, "Failed to create a new version of file {0}; its RPFS file {1} is removed", file.Name, rpfsFileId);
                try
                {
                    if (createdIndex)
                    {
                        repository.FileVersionIndexManager.DeleteIndexFile(specification.IndexRpfsFileId, false);
                    }

                    repository.Volume.RecoveryPointFileSystem.DeleteFile(rpfsFileId);
                }
                catch (Exception cleanupException)
                {
                    _logger.ErrorException(cleanupException, "Failed to remove RPFS file {0} of a version that was not created", rpfsFileId);
                }

                throw;
            }
        }

        /// <summary>
        /// Moves a version from one file to another (two files of the same name being joined).
        /// </summary>
        public static void Move(File from, File to, FileVersion version)
        {
            // Detach runs while _file still points to the old file, and Attach runs after it is
            // changed, so neither file lists the version twice.
            from.Detach(version);
            version._file = to;
            to.Attach(version);
        }

        public void Load()
        {
            using (var rpfsFile = _repository.Volume.RecoveryPointFileSystem.Open(_rpfsFileId))
            {
                _specification = rpfsFile.ReadDataContract<FileVersionSpecification>(false);
            }

            // Collections missing from the stored data are replaced with empty ones, so later
            // Contains, Add and Remove calls never meet null.
            if (_specification.ChildVersionNumbers == null)
            {
                _specification.ChildVersionNumbers = new FileVersionNumberCollection();
            }

            if (_specification.MergedEpochNumbers == null)
            {
                _specification.MergedEpochNumbers = new MergedEpochsCollection();
            }

            if (_specification.CustomMetadata == null)
            {
                _specification.CustomMetadata = new CustomMetadataDictionary();
            }
        }

        public void Flush()
        {
            // Saves under the specification lock so that child or epoch edits under the same lock
            // cannot change it during serialization. The handler is copied to a local first, so an
            // unsubscription after the null check cannot cause a null call.
            lock (_specification)
            {
                _specification.Save(_repository, _rpfsFileId);
            }

            var handler = Updated;
            if (handler != null)
            {
                handler(this, new FileVersionUpdatedEventArgs { Number = Number, FileVersionSpecification = _specification });
            }
        }

        /// <summary>
        /// Deletes the version at once: its index, its custom metadata and its own RPFS file, and
        /// takes it out of its file and of its parent.
        /// </summary>
        public void Purge(CancellationToken cancellationToken)
        {
            // Cancellation is checked only here; after this point every step runs.
            cancellationToken.ThrowIfCancellationRequested();

            // Detaches only if the file still lists this version, for example not after Move or an
            // earlier detach.
            if (_file != null && _file.Versions.Contains(this))
            {
                _file.Detach(this);
            }

            if (_parent != null)
            {
                _parent.DeleteChildVersion(this);
            }

            // An id of 0 means no index file or metadata file was recorded, so nothing is deleted
            // for it.
            if (_specification.IndexRpfsFileId != 0)
            {
                _repository.FileVersionIndexManager.DeleteIndexFile(_specification.IndexRpfsFileId, !_specification.IsDeduped);
            }

            if (_specification.CustomMetadataRpfsFileId != 0)
            {
                _repository.Volume.RecoveryPointFileSystem.DeleteFile(_specification.CustomMetadataRpfsFileId);
            }

            // The version's own RPFS file is deleted last, after its dependent files, and only
            // then is Deleted raised.
            _repository.Volume.RecoveryPointFileSystem.DeleteFile(_rpfsFileId);

            OnDeleted();
        }

        /// <summary>
        /// Hands the version to the repository's cleaner, which marks it uncommitted and deletes
        /// its files in the background. It is handed over once; a later call on the same object
        /// is ignored.
        /// </summary>
        public void Delete(CancellationToken cancellationToken, bool ignoreExceptions)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Only the first caller gets 0 back and proceeds. The flag is set before the
                // parent unlink and enqueue, so a call that throws after this point still leaves
                // it set and later calls return here.
                if (Interlocked.Exchange(ref _isHandedToCleaner, 1) == 1)
                {
                    return;
                }

                if (_parent != null)
                {
                    _parent.DeleteChildVersion(this);
                }

                _repository.Cleaner.EnqueueForDelete(this);
                OnDeleted();
            }
            catch (Exception exception)
            {
                // With ignoreExceptions set, every exception, including OperationCanceledException
                // from the token, is logged and swallowed.
                if (!ignoreExceptions)
                {
                    throw;
                }

                _logger.ErrorException(exception, "Failed to delete version {0}", _rpfsFileId);
            }
        }

        public void AddChildVersion(IFileVersionInternal childVersion)
        {
            // Both the object list and the stored numbers skip duplicates, so adding the same
            // child twice has no effect. The number is not flushed here.
            lock (_children)
            {
                if (!_children.Contains(childVersion))
                {
                    _children.Add(childVersion);
                }
            }

            lock (_specification)
            {
                if (!_specification.ChildVersionNumbers.Contains(childVersion.Number))
                {
                    _specification.ChildVersionNumbers.Add(childVersion.Number);
                }
            }
        }

        public void DeleteChildVersion(IFileVersion version)
        {
            lock (_children)
            {
                // Children are matched by Number, not by reference, so any object with the same
                // number is removed.
                _children.RemoveAll(x => x.Number == version.Number);
            }

            lock (_specification)
            {
                _specification.ChildVersionNumbers.Remove(version.Number);
            }
        }

        public void AddMergedEpochs(IEnumerable<uint> mergedEpochs)
        {
            lock (_specification)
            {
                // Each epoch is added once. For example, stored {3} with input {3, 4, 4} becomes
                // {3, 4}. The change is not flushed.
                foreach (var epoch in mergedEpochs)
                {
                    if (!_specification.MergedEpochNumbers.Contains(epoch))
                    {
                        _specification.MergedEpochNumbers.Add(epoch);
                    }
                }
            }
        }

        public void DeleteMergedEpoch(uint epoch)
        {
            lock (_specification)
            {
                _specification.MergedEpochNumbers.Remove(epoch);
            }
        }

        public void SetParent(IFileVersionInternal fileVersion, bool allowChangeSpecification = true)
        {
            _parent = fileVersion;
            // With false only the in-memory link changes. With true, a null parent writes
            // NullVersionNumber, which makes Status report Protected.
            if (allowChangeSpecification)
            {
                _specification.ParentNumber = fileVersion != null ? fileVersion.Number : FileVersionSpecification.NullVersionNumber;
            }
        }

        public void ResolveVersionNumbers(Dictionary<ulong, IFileVersionInternal> fileVersionDictionary, Dictionary<ulong, List<IFileVersionInternal>> childFileVersionDictionary)
        {
            IFileVersionInternal parent;
            // The parent is resolved from a map of loaded versions; an unknown or null parent
            // number leaves _parent null.
            _parent = _specification.ParentNumber != FileVersionSpecification.NullVersionNumber
                      && fileVersionDictionary.TryGetValue(_specification.ParentNumber, out parent)
                ? parent
                : null;

            List<IFileVersionInternal> children;
            lock (_children)
            {
                // The child list is rebuilt wholesale from the map, and the specification's
                // ChildVersionNumbers is left untouched.
                _children.Clear();
                if (childFileVersionDictionary.TryGetValue(Number, out children))
                {
                    _children.AddRange(children);
                }
            }
        }

        public void SetBaseRpfsFileId(ulong baseRpfsFileId)
        {
            _baseRpfsFileId = baseRpfsFileId;
        }

        /// <summary>
        /// This and the following setters change only the in-memory specification; MarkCommitted is
        /// the only one that also flushes.
        /// </summary>
        public void SetCreationTime(DateTimeOffset created)
        {
            _specification.Created = created;
        }

        public void SetSize(ulong size)
        {
            _specification.VersionSize = size;
        }

        public void SetIndexFile(ulong indexFileId)
        {
            _specification.IndexRpfsFileId = indexFileId;
        }

        public void SetDeduplicated()
        {
            _specification.IsDeduped = true;
        }

        public void MarkCommitted()
        {
            _specification.Committed = true;
            Flush();
        }

        public void MarkUncommitted()
        {
            _specification.Committed = false;
        }

        public void RefreshMetadataModificationDate()
        {
            _specification.CustomMetadataModificationDate = DateTimeOffset.UtcNow;
        }

        public ulong GetMaxTotalCapacity()
        {
            // Walks up the parent chain and keeps the maximum. For example, own 100, parent 300
            // and grandparent 200 give 300. The walk stops at a parent that is not an
            // IFileVersionInternal.
            ulong result = TotalCapacity;
            for (var current = _parent; current != null; current = current.ParentVersion as IFileVersionInternal)
            {
                result = Math.Max(result, current.TotalCapacity);
            }

            return result;
        }

        public T ReadCustomMetadata<T>(string name)
        {
            return ReadCustomMetadata<T>(name, false);
        }

        /// <summary>
        /// Reads custom metadata with the fixed type model, for metadata written before the cluster
        /// disk type was registered.
        /// </summary>
        public T ReadFixedCustomMetadata<T>(string name)
        {
            return ReadCustomMetadata<T>(name, true);
        }

        public void WriteCustomMetadata<T>(string name, T value)
        {
            lock (_customMetadataLock)
            {
                // Uses the normal type model, so when the dedicated file exists the cached
                // dictionary is changed in place.
                var customMetadata = LoadCustomMetadata(false);
                customMetadata[name] = value;

                var rpfsFileSystem = _repository.Volume.RecoveryPointFileSystem;
                // On the first write the whole dictionary, including values that came from the
                // specification, goes into a new RPFS file. The specification then records that
                // file's id, drops its own copy and is flushed so the id is persisted. Later
                // writes overwrite the file's contents without flushing the specification.
                if (_specification.CustomMetadataRpfsFileId == 0)
                {
                    using (var rpfsFile = rpfsFileSystem.Create(0))
                    {
                        rpfsFile.WriteDataContract(new CustomMetadataSpecification { CustomMetadata = customMetadata });
                        _specification.CustomMetadataRpfsFileId = rpfsFile.Id;
                    }

                    // From now on the metadata file holds the values the specification held.
                    _specification.CustomMetadata = new CustomMetadataDictionary();

                    Flush();
                }
                else
                {
                    using (var rpfsFile = rpfsFileSystem.Open(_specification.CustomMetadataRpfsFileId))
                    {
                        rpfsFile.WriteDataContract(new CustomMetadataSpecification { CustomMetadata = customMetadata });
                    }
                }

                // The modification date is refreshed after any Flush above, so it stays unsaved
                // until the next Flush.
                _customMetadata = customMetadata;
                RefreshMetadataModificationDate();
            }
        }

        public IEnumerable<string> GetCustomMetadataKeys()
        {
            lock (_customMetadataLock)
            {
                // Keys are copied under the lock, so the returned list does not change with later
                // writes.
                return LoadCustomMetadata(false).Keys.ToList();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Dropping the cache makes the next normal read load the metadata file again.
                _customMetadata = null;
            }
        }

        private T ReadCustomMetadata<T>(string name, bool useFixedTypeModel)
        {
            lock (_customMetadataLock)
            {
                return LoadCustomMetadata(useFixedTypeModel).GetValue<T>(name);
            }
        }

        /// <summary>
        /// The custom metadata of a version that has its own metadata file is read from that file
        /// (and cached, but for the fixed type model); else it is the dictionary kept in the
        /// specification.
        /// </summary>
        private CustomMetadataDictionary LoadCustomMetadata(bool useFixedTypeModel)
        {
            if (_specification.CustomMetadataRpfsFileId == 0)
            {
                // Without a metadata file the specification's dictionary is used and is created if
                // it is null.
                return _specification.CustomMetadata ?? (_specification.CustomMetadata = new CustomMetadataDictionary());
            }

            if (_customMetadata != null && !useFixedTypeModel)
            {
                return _customMetadata;
            }

            CustomMetadataDictionary customMetadata;
            using (var rpfsFile = _repository.Volume.RecoveryPointFileSystem.Open(_specification.CustomMetadataRpfsFileId))
            {
                // A missing contract or a null dictionary in the file both give an empty
                // dictionary.
                customMetadata = rpfsFile.ReadDataContract<CustomMetadataSpecification>(useFixedTypeModel)?.CustomMetadata ?? new CustomMetadataDictionary();
            }

            // Fixed-model reads are never cached and never replace the normal-model cache.
            if (!useFixedTypeModel)
            {
                _customMetadata = customMetadata;
            }

            return customMetadata;
        }

        private void OnDeleted()
        {
            // The flag is set before the handlers run, so they already see IsDeleted as true.
            _isDeleted = true;
            var handler = Deleted;
            if (handler != null)
            {
                handler(this);
            }
        }
    }
}
