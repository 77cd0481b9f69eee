/*
 * Base for repository directories and files, each backed by a recovery point file system entry
 * whose id is fixed at construction. Name, Created and Modified all read Specification.Metadata,
 * so Specification must be set before they are used. Custom metadata is read under a shared lock
 * and written under an exclusive lock that also covers the derived Save. After a write, the
 * parent's modification date is refreshed when file system caching is on. Derived classes supply
 * Load, Save, LogContent and RefreshModificationDate, and can call RepairDuplicateItems to merge
 * children that share a name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Exceptions;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories.FileAbstraction
{
    public abstract class FileSystemObject : IFileSystemObject
    {
        public const string PathSeparator = "/";
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly UInt64 _rpfsFileId;
        private IDirectory _parent;
        /// <summary>
        /// Recursion is allowed so that a thread already holding this lock can take it again
        /// without deadlock, for example a derived Save running inside WriteCustomMetadata's write
        /// lock; Dispose sets the field to null.
        /// </summary>
        private ReaderWriterLockSlim _lock;
        private IDvmRepositoryInternal _repository;

        protected FileSystemObject(IDvmRepositoryInternal repository, IDirectory parent, UInt64 rpfsFileId)
        {
            _repository = repository;
            _parent = parent;
            _rpfsFileId = rpfsFileId;

            _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        }

        #region IRepositoryItem Members

        public UInt64 Id
        {
            get { return _rpfsFileId; }
        }

        public String Name
        {
            get { return Specification.Metadata.Name; }
        }

        public String Path
        {
            // A root object with no parent gets PathSeparator plus its name, e.g. "/docs". Any
            // other object joins its parent's full path and its name with Path.Combine, so the
            // path is built recursively up to the root.
            get { return _parent != null ? System.IO.Path.Combine(_parent.Path, Name) : PathSeparator + Name; }
        }

        public IDirectory Parent
        {
            get { return _parent; }
            protected set { _parent = value; }
        }

        public DateTimeOffset Created
        {
            get { return Specification.Metadata.Created; }
        }

        public DateTimeOffset Modified
        {
            get { return Specification.Metadata.Modified; }
        }

        public virtual FileSystemObjectSpecification Specification { get; set; }

        #endregion

        #region ICustomMetadataReader, ICustomMetadataWriter Members

        public T ReadCustomMetadata<T>(String name)
        {
            // A missing key yields default(T), such as null or 0. A stored value is cast to T,
            // which throws InvalidCastException if the value is of another type.
            return WithReadLockDo(() => Specification.Metadata.CustomMetadata.ContainsKey(name)
                            ? (T)Specification.Metadata.CustomMetadata[name]
                            : default(T));
        }

        public void WriteCustomMetadata<T>(String name, T value)
        {
            WithWriteLockDo(() =>
            {
                // Save runs inside the same write lock, so no reader sees the new value before it
                // has been persisted.
                Specification.Metadata.CustomMetadata[name] = value;
                Save();
            });

            // This runs after the write lock is released, so the parent's refresh does not happen
            // while this object's lock is held.
            UpdateParentModificationDate();
        }

        #endregion

        #region Misc

        public IDvmRepositoryInternal Repository
        {
            get { return _repository; }
            set { _repository = value; }
        }

        public void Load()
        {
            // This overload passes a no-op progress callback to the derived Load.
            Load(() => { });
        }

        public abstract void RefreshModificationDate();
        public abstract void Load(Action progress);

        [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Trust me, I know what I'm doing.  Here, hold my beer and watch this!")]
        [SuppressMessage("Microsoft.Usage", "CA1816:CallGCSuppressFinalizeCorrectly", Justification = "I guarantee no derived types will implement finalizers")]
        public virtual void Dispose()
        {
            // The null check and reset make a second Dispose call do nothing.
            if (_lock != null)
            {
                _lock.Dispose();
                _lock = null;
            }
        }

        #endregion

        #region Private

        protected abstract void Save();
        protected abstract void LogContent();

        public void DeleteSpecificationRpfsFile()
        {
            // Only the backing RPFS file for this object's id is removed; this in-memory object
            // and its Specification are left unchanged.
            _repository.Volume.RecoveryPointFileSystem.DeleteFile(_rpfsFileId);
        }

        protected static void DumpItems(string title, IEnumerable<IFileSystemObject> items)
        {
            var builder = new System.Text.StringBuilder();

            foreach (var item in items)
            {
                // Writes one line per item, e.g. "- File 42 report.txt".
                builder.AppendFormat(CultureInfo.InvariantCulture, "- {0} {1} {2}" + Environment.NewLine,
                                     item.GetType().Name, item.Id, item.Name);
            }

            // The title is used as the format string, and its {0} receives the whole item list.
            _logger.Debug(title, builder.ToString());
        }

        /// <summary>
        /// If collection 'items' contains more than one item with the same name, fix the problem by 'merge' function.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "DirectoryAutoRepair",
            Justification = "setting name")]
        protected void RepairDuplicateItems<T>(IEnumerable<T> items, Action<T, T> merge) where T : FileSystemObject
        {
            // Names are grouped with default ordinal, case-sensitive string equality. For example,
            // items 1 "a", 2 "a" and 3 "b" give a single duplicate group, "a".
            var duplicates = items.GroupBy(f => f.Name).Where(x => x.Count() > 1).ToList();

            if (!duplicates.Any())
            {
                return;
            }

            _logger.Debug("There are more than one item with a same name in repository '{0}'", Repository.Name);

            // dump all items
            DumpItems("items before repair:{0}", items);

            // The duplicates are logged before this check, so the dump exists even when repair is
            // refused and the exception is thrown.
            if (Repository.DirectoryAutoRepairEnabled == false)
            {
                _logger.Warn("Repository '{0}' contains duplicates of directories but DirectoryAutoRepair setting is disabled", Repository.Name);
                throw new InvalidFileCollectionException("There are duplicates of items in the repository");
            }

            foreach (var d in duplicates)
            {
                // The first item in group order is kept. Each other item in the group is passed to
                // merge as the second argument, e.g. merge(item 1, item 2) for group "a". The
                // filter compares by reference.
                var original = d.First();

                foreach (var i in d.Where(x => x != original))
                {
                    _logger.Debug("Merging duplicates: original {0}, duplicate {1}, name {2}", original.Id, i.Id, i.Name);

                    // Both items' contents are logged before the merge, and the kept item's
                    // content is logged again after it.
                    original.LogContent();
                    i.LogContent();

                    merge(original, i);

                    original.LogContent();
                    _logger.Debug("Merge is completed");
                }
            }
        }

        protected void WithReadLockDo(Action action)
        {
            // The lock is entered before the try, so the finally only releases a lock that was
            // actually taken. The action's result or exception passes to the caller after the lock
            // is released.
            _lock.EnterReadLock();

            try
            {
                action();

            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        protected T WithReadLockDo<T>(Func<T> action)
        {
            _lock.EnterReadLock();

            try
            {
                return action();

            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        protected void WithWriteLockDo(Action action)
        {
            _lock.EnterWriteLock();

            try
            {
                action();

            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        protected T WithWriteLockDo<T>(Func<T> action)
        {
            _lock.EnterWriteLock();

            try
            {
                return action();

            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        protected void UpdateParentModificationDate()
        {
            // Refreshing is skipped when file system caching is off and for root objects, which
            // have no parent.
            if (Repository.GetRepositoryCacheParameters().FileSystemCacheEnabled && Parent != null)
            {
                Parent.RefreshModificationDate();
            }
        }
        #endregion
    }
}
