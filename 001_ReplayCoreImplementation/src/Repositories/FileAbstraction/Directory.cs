namespace Replay.Core.Implementation.Repositories.FileAbstraction
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    using Contracts.DedupeVolumeManager;
    using Contracts.Repositories;
    using Contracts.Repositories.Exceptions;
    using Replay.Common.Containers.Implementation.Collections;
    using DataContracts;
    using Replay.Logging;
    using Utilities;

    /// <summary>
    /// This class is an implementation of DVM Directory.
    /// </summary>
    public class Directory : FileSystemObject, IDirectory
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private DirectorySpecification _specification;

        private ConcurrentList<IDirectory> _subdirectories;

        private ConcurrentList<IFile> _files;

        /// <summary>
        /// Initializes a new instance of the Directory class. 
        /// </summary>
        /// <param name="repository">The DVM Repository object that this object is a part of.</param>
        /// <param name="parent">The parent directory of this object.</param>
        /// <param name="rpfsFileId">The Rpfs file id associated to this object.</param>
        public Directory(IDvmRepositoryInternal repository, IDirectory parent, ulong rpfsFileId)
            : base(repository, parent, rpfsFileId)
        {
            _subdirectories = new ConcurrentList<IDirectory>();
            _files = new ConcurrentList<IFile>();
        }

        /// <summary>
        /// Gets a value indicating whether this object supports progress bars. <see langword="true" /> 
        /// indicates that this object supports progress bars.
        /// </summary>
        public virtual bool SupportsProgress
        {
            get { return true; }
        }

        /// <summary>
        /// Gets or sets the collection of subdirectories.
        /// </summary>
        public IEnumerable<IDirectory> Subdirectories
        {
            // The getter hands out the live list itself. The read lock covers only fetching the
            // reference, not later enumeration.
            get { return WithReadLockDo(() => _subdirectories); }
            set
            {
                WithWriteLockDo(
                    () =>
                        {
                            // The setter swaps in a new list instead of clearing the old one, so
                            // anyone already holding the previous list keeps its contents.
                            _subdirectories = new ConcurrentList<IDirectory>();
                            foreach (var item in value)
                            {
                                _subdirectories.Add(item);
                            }
                        });
            }
        }

        /// <summary>
        /// Gets or sets the collection of files.
        /// </summary>
        public IEnumerable<IFile> Files
        {
            get { return WithReadLockDo(() => _files); }
            set
            {
                WithWriteLockDo(
                    () =>
                        {
                            _files = new ConcurrentList<IFile>();
                            foreach (var item in value)
                            {
                                _files.Add(item);
                            }
                        });
            }
        }

        /// <summary>
        /// Gets or sets the specification of this object.
        /// </summary>
        public override FileSystemObjectSpecification Specification
        {
            get { return _specification; }
            set
            {
                // Any specification that is not a DirectorySpecification leaves this null.
                _specification = value as DirectorySpecification;
            }
        }

        ///<summary>
        /// Gets the files in this directory that this directory "owns" in the logical sense.
        ///</summary>
        protected ICollection<IFile> FilesCollection
        {
            get { return Files as ICollection<IFile>; }
        }

        ///<summary>
        /// Gets the subdirectories in this directory that this directory "owns" in the logical sense.
        ///</summary>
        protected ICollection<IDirectory> SubdirectoriesCollection
        {
            get { return Subdirectories as ICollection<IDirectory>; }
        }

        /// <summary>
        /// Moves directory to the another directory.
        /// </summary>
        /// <param name="directoryFrom">The directory from.</param>
        /// <param name="directoryTo">The directory to.</param>
        /// <param name="directory">The directory.</param>
        public static void Move(Directory directoryFrom, Directory directoryTo, Directory directory)
        {
            _logger.Debug("Moving directory {0} from directory {1} {2} to directory {3} {4}", directory.Name,
                          directoryFrom.Id, directoryFrom.Name, directoryTo.Id, directoryTo.Name);
            // Both directories must belong to the same repository instance, compared by reference.
            if (ReferenceEquals(directoryFrom.Repository, directoryTo.Repository) == false)
            {
                throw new InvalidOperationException("Cannot move Directory into another repository");
            }

            // The destination's child is matched by exact, case-sensitive name.
            var existingDestination = directoryTo.Subdirectories.FirstOrDefault(x => x.Name == directory.Name) as Directory;

            if (existingDestination == null)
            {
                // The directory is attached to the destination before it is detached from the
                // source. If a step throws, it is listed under both parents rather than under
                // neither.
                directoryTo.Attach(directory);
                directory.Parent = directoryTo;
                directoryFrom.Detach(directory);
            }
            else
            {
                // The two directories are merged. The moved directory's children go into the
                // existing one first; only then is the emptied directory unlinked from the source
                // and its specification file deleted, so no child is lost with it.
                existingDestination.Join(directory);
                directoryFrom.Detach(directory);
                directory.DeleteSpecificationRpfsFile();
            }
        }

        /// <summary>
        /// Recursively locates object by specified path.
        /// Returns null if nothing was found.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>Located FileSystemObject.</returns>
        public IFileSystemObject LocateObjectByPath(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            return WithReadLockDo<IFileSystemObject>(() =>
                {
                    _logger.Trace("Directory '{0}' locating object '{1}' by path", Path, path);
                    // Only '/' splits the path. For "a/b/c" the name is "a", and "b/c" is resolved
                    // by that child, recursively. A trailing separator, as in "a/", leaves an
                    // empty tail and returns "a" itself.
                    var index = path.IndexOf(System.IO.Path.AltDirectorySeparatorChar.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
                    string name = null, tail = null;

                    if (index == -1)
                    {
                        name = path;
                    }
                    else
                    {
                        name = path.Substring(0, index);
                        tail = path.Substring(index + 1);
                    }

                    // Matching ignores case and checks files before subdirectories. Two children
                    // whose names match ignoring case make SingleOrDefault throw
                    // InvalidOperationException rather than return null.
                    IFileSystemObject objectToReturn = FindObjectByName(name);

                    if (objectToReturn == null)
                    {
                        return null;
                    }
                    else if (objectToReturn is IFile)
                    {
                        // A file cannot have children, so any remaining path below it means no
                        // match.
                        if (!string.IsNullOrEmpty(tail))
                        {
                            return null;
                        }

                        return objectToReturn;
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(tail))
                        {
                            return objectToReturn;
                        }

                        var directory = objectToReturn as Directory;
                        // Each level takes its own read lock while this one is still held, so
                        // locks are taken top-down along the whole path.
                        return directory.LocateObjectByPath(tail);
                    }
                });
        }

        /// <summary>
        /// Creates a new directory. If the directory specified by the name already exists
        /// an exception is thrown.
        /// </summary>
        /// <param name="name">The name of the directory to create.</param>
        /// <returns>The created directory object.</returns>
        public IDirectory CreateDirectory(string name)
        {
            return CreateDirectoryInternal(name, true);
        }

        /// <summary>
        /// Create a directory. If the directory specified by the name already 
        /// exists the directory is opened and returned.
        /// </summary>
        /// <param name="name">The name of the directory to create or open.</param>
        /// <returns>The created or opened directory object.</returns>
        public IDirectory CreateOrOpenDirectory(string name)
        {
            return CreateDirectoryInternal(name, false);
        }

        /// <summary>
        /// Creates a new file. If the file specified by the name already exists
        /// an exception is thrown.
        /// </summary>
        /// <param name="name">The name of the file to create.</param>
        /// <returns>The created file object.</returns>
        public IFile CreateFile(string name)
        {
            return CreateFileInternal(name, true);
        }

        /// <summary>
        /// Create a file. If the file specified by the name already exists
        /// the file is opened and returned.
        /// </summary>
        /// <param name="name">The name of the file to create or open.</param>
        /// <returns>The created or opened file object.</returns>
        public IFile CreateOrOpenFile(string name)
        {
            return CreateFileInternal(name, false);
        }

        /// <summary>Gets the count of file versions.</summary>
        /// <returns>The number of versions of a recovery point's files.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Have to skip errors whatever happens")]
        public virtual ulong GetFileVersionsCount()
        {
            ulong result = 0;
            try
            {
                // The specification is re-read from storage rather than taken from memory. If that
                // read fails, the error is reported and the count is 0.
                PrepareDirectoryForLoad();
            }
            catch (Exception ex)
            {
                RepositoryIntegrityErrorException ex2 =
                    new RepositoryIntegrityErrorException(
                        string.Format(
                            CultureInfo.InvariantCulture, "Failed to prepare {0} directory object", this.CanonicalPath()),
                        ex);
                Repository.ReportFileSystemObjectError(this, ex2);
                return result;
            }

            // Children are built as temporary objects from the specification entries, not taken
            // from the loaded collections, and each is disposed after counting. A child that fails
            // is reported and skipped, so the total can be partial instead of the whole count
            // failing.
            foreach (var entry in this._specification.Entries)
            {
                if (entry.IsDirectory)
                {
                    using (var subdirectory =
                        Repository.RepositoryFileSystemObjectFactory.CreateDirectory(
                            Repository, this, entry.SpecificationFileId) as Directory)
                    {
                        // The as cast yields null when the factory returns some other type, and
                        // such entries add nothing.
                        if (subdirectory == null)
                        {
                            continue;
                        }

                        try
                        {
                            result += subdirectory.GetFileVersionsCount();
                        }
                        catch (Exception ex)
                        {
                            RepositoryIntegrityErrorException ex2 =
                                new RepositoryIntegrityErrorException(
                                    string.Format(
                                        CultureInfo.InvariantCulture,
                                        "Failed to calculate file versions count for directory #{0}",
                                        entry.SpecificationFileId),
                                    ex);
                            Repository.ReportFileSystemObjectError(this, ex2);
                        }
                    }
                }
                else
                {
                    using (var file =
                        Repository.RepositoryFileSystemObjectFactory.CreateFile(
                            Repository, this, entry.SpecificationFileId) as File)
                    {
                        if (file == null)
                        {
                            continue;
                        }

                        try
                        {
                            result += file.GetFileVersionsCount();
                        }
                        catch (Exception ex)
                        {
                            RepositoryIntegrityErrorException ex2 =
                                new RepositoryIntegrityErrorException(
                                    string.Format(
                                        CultureInfo.InvariantCulture,
                                        "Failed to calculate file versions count for file #{0}",
                                        entry.SpecificationFileId),
                                    ex);
                            Repository.ReportFileSystemObjectError(this, ex2);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Creates the root directory for new repository.
        /// </summary>
        /// <param name="volume">The volume.</param>
        /// <returns>RPFS File ID of created directory specification file.</returns>
        public static ulong CreateRootDirectory(IDedupeVolume volume)
        {
            // The volume is flushed before the id is returned, so the write of the new root
            // specification is not left pending.
            var root = CreateDirectorySpecificationFile(volume, string.Empty);
            volume.Flush();
            return root;
        }

        /// <summary>
        /// Rebuilds the root directory for a damaged repository by scanning each recovery point.
        /// </summary>
        /// <param name="repository">The repository to rebuild the root directory of.</param>
        /// <param name="rootRpfsFileId">The RPFS file ID that was previously the root directory (or suspected to be).</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I want to here")]
        public static void RebuildRootDirectory(IDvmRepositoryInternal repository, ulong rootRpfsFileId)
        {
            _logger.Debug("Rebuilding root directory for repository.");

            var possibleRpfsFileIds = new LinkedList<ulong>();
            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
            // Each file system is scanned into its own list, and that list is merged under the
            // lock once per file system, so worker threads do not contend on every id found.
            Parallel.ForEach(
                repository.Volume.FileSystems,
                parallelOptions,
                fileSystem =>
                {
                    _logger.Debug("Scanning for RPFS file IDs in file system {0}.  Note this will take a long time", fileSystem.FileSystemDeviceId);
                    var thisFileSystemRpfsIds = new LinkedList<ulong>();
                    fileSystem.ScanForRpfsFileIds(thisFileSystemRpfsIds);
                    _logger.Debug("Scan for RPFS file IDs in file system {0} complete.  Found {1} possible RPFS file IDs", fileSystem.FileSystemDeviceId, thisFileSystemRpfsIds.Count);

                    lock (possibleRpfsFileIds)
                    {
                        foreach (var id in thisFileSystemRpfsIds)
                        {
                            possibleRpfsFileIds.AddLast(id);
                        }
                    }
                });

            var rootDirectorySpecification = CreateDirectorySpecification(string.Empty);

            _logger.Debug("Searching {0} RPFS file IDs for directory specifications.  Note this will take a long time and will produce hundreds or thousands of serialization errors", possibleRpfsFileIds.Count);
            // Every candidate id is opened and read as a directory specification. Any exception
            // means the id is not one, so failures here are expected and dropped. Every directory
            // specification found, whether it was top-level or nested, becomes a direct entry of
            // the new root. Entry order follows thread completion order.
            Parallel.ForEach(
                possibleRpfsFileIds,
                parallelOptions,
                fileId =>
                {
                    // Don't consider the specification that was formerly the root directory
                    if (fileId == rootRpfsFileId)
                    {
                        return;
                    }

                    try
                    {
                        _logger.Debug("Testing RPFS file {0} to see if it's a directory spec", fileId);

                        // Stream over the RPFS file and make sure it IS a directory specification file
                        // Attempt to deserialize a directory spec

                        #pragma warning disable SA1804 // An explicit lifetime transfer is not necessary on this element.
                        using (var rpfsFile = repository.Volume.RecoveryPointFileSystem.Open(fileId))
                        {
                            var directorySpec = rpfsFile.ReadDataContract<DirectorySpecification>(false);

                            _logger.Debug("Recovered directory file {0}, name {1}", fileId, directorySpec.Metadata.Name);

                            // Entries is filled from several worker threads, so additions are
                            // serialized on the specification object.
                            lock (rootDirectorySpecification)
                            {
                                // This is a directory spec, add to root
                                rootDirectorySpecification.Entries.Add(new DirectoryEntry { IsDirectory = true, SpecificationFileId = fileId });
                            }
                        }

                        #pragma warning restore SA1804 // An explicit lifetime transfer is not necessary on this element.
                    }
                    catch (Exception)
                    {
                        // This is a file, not a directory spec
                    }
                });

            _logger.Debug("Recovered {0} directory entries for the root directory", rootDirectorySpecification.Entries.Count);

            #pragma warning disable SA1804 // An explicit lifetime transfer is not necessary on this element.
            // The rebuilt root is written to a newly created file, and the old root file is left
            // as it was. This method neither returns nor stores the new id; it appears only in the
            // warning log.
            using (var rpfsFile = repository.Volume.RecoveryPointFileSystem.Create(0))
            {
                rpfsFile.WriteDataContract(rootDirectorySpecification);
                _logger.Warn("New root Rpfs file Id '{0}'", rpfsFile.Id);   
            }
            #pragma warning restore SA1804 // An explicit lifetime transfer is not necessary on this element.
        }

        /// <summary>
        /// Loads this object from its specification.
        /// </summary>
        /// <param name="progress">The action to execute to report load progress.</param>
        public override void Load(Action progress)
        {
            // The specification must be read first, because loading the children enumerates its
            // entries.
            PrepareDirectoryForLoad();
            LoadSubdirectoriesAndFiles(progress);
        }

        /// <summary>
        /// Perform validations and repairs of the Directory metadata based on
        /// what the repository should look like.
        /// </summary>
        public void ValidateAndRepair()
        {
            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
            Parallel.ForEach(Subdirectories, parallelOptions, subdirectory => subdirectory.ValidateAndRepair());

            // The collections are copied with ToList because the repair callback detaches
            // duplicates from them while they are being processed. Files are repaired before
            // subdirectories.
            RepairDuplicateItems(
                Files.Cast<File>().ToList(),
                (original, duplicate) =>
                {
                    // The duplicate's children are merged into the original before its entry is
                    // removed and its specification file deleted, so nothing goes with the deleted
                    // file.
                    original.Join(duplicate);
                    Detach(duplicate);
                    duplicate.DeleteSpecificationRpfsFile();
                });

            RepairDuplicateItems(
                Subdirectories.Cast<Directory>().ToList(),
                (original, duplicate) =>
                {
                    original.Join(duplicate);
                    Detach(duplicate);
                    duplicate.DeleteSpecificationRpfsFile();
                });
        }

        /// <summary>Attaches the specified repository item.</summary>
        /// <param name="item">The repository item.</param>
        public void Attach(IFileSystemObject item)
        {
            var isDirectory = item is IDirectory;
            // The entry is persisted under the specification lock before the in-memory collections
            // change. Save also restamps Modified.
            lock (_specification)
            {
                _specification.Entries.Add(
                    new DirectoryEntry { SpecificationFileId = item.Id, IsDirectory = isDirectory });
                Save();
            }

            // Anything that is not a directory is treated as a file.
            if (isDirectory)
            {
                AddSubdirectory(item as IDirectory);
            }
            else
            {
                AddFile(item as File);
            }

            UpdateParentModificationDate();
        }

        /// <summary>Detaches the specified repository item.</summary>
        /// <param name="item">The repository item.</param>
        /// <returns><see langword="true" />, if an item is detached, otherwise - <see langword="false" /></returns>
        public bool Detach(IFileSystemObject item)
        {
            lock (_specification)
            {
                // SingleOrDefault throws if two entries share this id. The specification is saved
                // only when an entry was actually removed.
                DirectoryEntry toRemove =
                    _specification.Entries.SingleOrDefault(x => x.SpecificationFileId == item.Id);

                if (toRemove != null)
                {
                    _specification.Entries.Remove(toRemove);
                    Save();
                }
            }

            // The in-memory removal runs whether or not a persisted entry was found, and its
            // result is what is returned.
            bool processed = item is IDirectory ? RemoveSubdirectory(item as IDirectory) : RemoveFile(item as File);
            UpdateParentModificationDate();
            return processed;
        }

        /// <summary>
        /// Updates the modification date of specification.
        /// </summary>
        public override void RefreshModificationDate()
        {
            lock (_specification)
            {
                // Save stamps Modified with the current UTC time, so saving unchanged content is
                // how the date is refreshed.
                Save();
            }
            UpdateParentModificationDate();
        }

        /// <summary>
        /// Joins the specified Directory onto this one. Allows a directory to be
        /// "merged" with another.
        /// Any files in the input Directory object "directory" that have the same name as those in this Directory
        /// object will be replaced by those versions in the otherDirectory.  The original files will be deleted.
        /// </summary>
        /// <param name="directory">The Directory to join into this one.</param>
        public void Join(Directory directory)
        {
            // Move all the subdirectories over
            foreach (var subdirectory in directory.Subdirectories.Cast<Directory>().ToList())
            {
                // The child lists are copied with ToList because each Move detaches the child from
                // the source during iteration. Subdirectories move before files, and a same-named
                // subdirectory already here is merged rather than replaced.
                Move(directory, this, subdirectory);
            }

            // Move all the files over
            foreach (var file in directory.Files.Cast<File>().ToList())
            {
                File.Move(directory, this, file);
            }
        }

        /// <summary>
        /// Dispose members
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "This is a non-standard implementation, but it is correct in this case.  None of these objects implement finalizers")]
        [SuppressMessage("Microsoft.Usage", "CA1816:CallGCSuppressFinalizeCorrectly", Justification = "This is a non-standard implementation, but it is correct in this case.  None of these objects implement finalizers")]
        public override void Dispose()
        {
            // Children are disposed before their containers, and the fields are set to null so a
            // second Dispose does nothing. After disposal the Subdirectories and Files getters
            // return null.
            if (_files != null)
            {
                foreach (var item in _files)
                {
                    item.Dispose();
                }

                _files.Dispose();
                _files = null;
            }

            if (_subdirectories != null)
            {
                foreach (var item in _subdirectories)
                {
                    item.Dispose();
                }

                _subdirectories.Dispose();
                _subdirectories = null;
            }

            base.Dispose();
        }

        /// <summary>
        /// Load the directory properties (specification) from the RPFS file.
        /// </summary>
        public virtual void LoadDirectorySpecification()
        {
            _specification = ReadDirectorySpecification();
        }

        /// <summary>
        /// Adds the subdirectory to the collection.
        /// </summary>
        /// <param name="subdirectory">The subdirectory.</param>
        internal virtual void AddSubdirectory(IDirectory subdirectory)
        {
            _subdirectories.Add(subdirectory);
            lock (_specification)
            {
                // Created equal to Modified means the specification has not been saved since it
                // was built. Saving here stamps a new Modified time, so the directory no longer
                // reads as untouched.
                if (_specification.Metadata.Created == _specification.Metadata.Modified)
                {
                    Save();
                }
            }
        }

        /// <summary>
        /// Adds the file to the collection
        /// </summary>
        /// <param name="file">A file object</param>
        internal virtual void AddFile(File file)
        {
            _files.Add(file);
        }

        /// <summary>Removes the subdirectory.</summary>
        /// <param name="subdirectory">The subdirectory.</param>
        /// <returns><see langword="true" />, if the subdirectory was successfully removed, otherwise - <see langword="false" /></returns>
        internal virtual bool RemoveSubdirectory(IDirectory subdirectory)
        {
            return _subdirectories.Remove(subdirectory);
        }

        /// <summary>Removes the file.</summary>
        /// <param name="file">The file.</param>
        /// <returns><see langword="true" />, if the file was successfully removed, otherwise - <see langword="false" /></returns>
        internal virtual bool RemoveFile(IFile file)
        {
            return _files.Remove(file);
        }

        /// <summary>
        /// Saves the directory properties (specification) to the RPFS file.
        /// </summary>
        protected override void Save()
        {
            #pragma warning disable SA1804 // An explicit lifetime transfer is not necessary on this element.
            using (var stream = Repository.Volume.RecoveryPointFileSystem.Open(Id))
            {
                // Every save restamps Modified. The callers in this class hold the lock on the
                // specification while saving.
                _specification.Metadata.Modified = DateTime.UtcNow;
                stream.WriteDataContract(_specification);
            }
            #pragma warning restore SA1804 // An explicit lifetime transfer is not necessary on this element.
        }

        /// <summary>
        /// Performs necessary tasks before loading files and subdirectories.
        /// </summary>
        protected virtual void PrepareDirectoryForLoad()
        {
            // Replaces any previously loaded specification with a fresh read from storage.
            _specification = ReadDirectorySpecification();
        }

        /// <summary>
        /// Loads the directory properties (specification) from the RPFS file.
        /// </summary>
        /// <returns>Directory specification</returns>        
        protected DirectorySpecification ReadDirectorySpecification()
        {
            DirectorySpecification newSpecification;

            #pragma warning disable SA1804 // An explicit lifetime transfer is not necessary on this element.
            using (var rpfsFile = Repository.Volume.RecoveryPointFileSystem.Open(Id))
            {
                newSpecification = rpfsFile.ReadDataContract<DirectorySpecification>(false);
            }
            #pragma warning restore SA1804 // An explicit lifetime transfer is not necessary on this element.

            return newSpecification;
        }

        /// <summary>
        /// Loads the directory children.
        /// </summary>
        /// <param name="progress">The progress action.</param>
        protected void LoadSubdirectoriesAndFiles(Action progress)
        {
            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
            // Children load in parallel, so they join the collections in completion order, not
            // entry order. Each child catches and reports its own failure, so one bad entry does
            // not stop the rest.
            Parallel.ForEach(
                _specification.Entries,
                parallelOptions,
                directoryEntry =>
                {
                    // Pushes this directory's name onto the logging context of the worker thread,
                    // so nested loads log their path.
                    using (Replay.Logging.NDC.Push("{0}/", Name))
                    {
                        if (directoryEntry.IsDirectory)
                        {
                            LoadSubdirectory(directoryEntry.SpecificationFileId, progress);
                        }
                        else
                        {
                            LoadFile(directoryEntry.SpecificationFileId, progress);
                        }
                    }
                });
        }

        /// <summary>
        /// Loads the subdirectory.
        /// </summary>
        /// <param name="specificationFileId">The specification file id.</param>
        /// <param name="progress">The progress action.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Do not want failure to load this child object to fail the directory load")]
        protected virtual void LoadSubdirectory(ulong specificationFileId, Action progress = null)
        {
            try
            {
                var subdirectory = (Directory)Repository.RepositoryFileSystemObjectFactory.CreateDirectory(Repository, this, specificationFileId);
                try
                {
                    subdirectory.Load(progress);

                    // Update the current directory last modified time if this is not created.
                    var update = _specification.Metadata.Created == _specification.Metadata.Modified;

                    // The Created == Modified test above has to be taken before this call.
                    // AddSubdirectory saves when the two match, and saving restamps Modified, so a
                    // test made afterwards would miss the very case it is meant to catch.
                    AddSubdirectory(subdirectory);

                    if (update)
                    {
                        UpdateParentModificationDate();
                    }
                }
                catch
                {
                    // A child that fails to load is disposed before the error reaches the outer
                    // catch. There it is reported instead of failing the parent.
                    subdirectory.Dispose();
                    throw;
                }
            }
            catch (Exception ex)
            {
                var ex2 =
                    new RepositoryIntegrityErrorException(
                        string.Format(
                            CultureInfo.InvariantCulture, "Failed to load subdirectory #{0}", specificationFileId), ex);
                Repository.ReportFileSystemObjectError(this, ex2);
            }
        }

        /// <summary>
        /// Loads the file.
        /// </summary>
        /// <param name="specificationFileId">The specification file id.</param>
        /// <param name="progress">The progress action.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Do not want failure to load this child object to fail the directory load")]
        protected virtual void LoadFile(ulong specificationFileId, Action progress = null)
        {
            try
            {
                var file = (File)Repository.RepositoryFileSystemObjectFactory.CreateFile(Repository, this, specificationFileId);
                try
                {
                    file.Load(progress);

                    AddFile(file);
                }
                catch
                {
                    // As with subdirectories, the failed file is disposed and the error is
                    // reported rather than propagated.
                    file.Dispose();
                    throw;
                }
            }
            catch (Exception ex)
            {
                var ex2 =
                    new RepositoryIntegrityErrorException(
                        string.Format(CultureInfo.InvariantCulture, "Failed to load file #{0}", specificationFileId),
                        ex);
                Repository.ReportFileSystemObjectError(this, ex2);
            }
        }

        /// <summary>
        /// Logs the content of the directory.
        /// </summary>
        protected override void LogContent()
        {
            string message = "Content of directory {0} {1}:\n{2}";

            var sb = new StringBuilder();

            foreach (var subdirectoryInterface in Subdirectories)
            {
                sb.AppendFormat(
                    CultureInfo.InvariantCulture,
                    "- directory {0} {1}" + Environment.NewLine,
                    subdirectoryInterface.Id,
                    subdirectoryInterface.Name);
            }

            foreach (var fileInterface in Files)
            {
                sb.AppendFormat(
                    CultureInfo.InvariantCulture,
                    "- file {0} {1}" + Environment.NewLine,
                    fileInterface.Id,
                    fileInterface.Name);
            }

            _logger.Debug(message, Id, Name, sb.ToString());
        }

        /// <summary>
        /// The static call to create the directory without actually attaching the directory to the parent.
        /// </summary>
        /// <param name="repository">The required repository</param>
        /// <param name="parent">The parent of the newly created directory</param>
        /// <param name="name">The name of the directory</param>
        /// <returns>A newly created directory</returns>
        private static Directory CreateDirectory(IDvmRepositoryInternal repository, IDirectory parent, string name)
        {
            var specificationFileId = CreateDirectorySpecificationFile(repository.Volume, name);

            var directory = (Directory) repository.RepositoryFileSystemObjectFactory.CreateDirectory(repository, parent, specificationFileId);
            try
            {
                // The directory is not attached to its parent here. If loading fails, the object
                // is disposed and its specification file deleted, so nothing is left behind on the
                // volume.
                directory.Load();
                return directory;
            }
            catch
            {
                directory.Dispose();
                repository.Volume.RecoveryPointFileSystem.DeleteFile(specificationFileId);
                throw;
            }
        }

        /// <summary>
        /// Creates the directory specification.
        /// </summary>
        /// <param name="volume">The dedup volume to create this directory specification file in.</param>
        /// <param name="name">The name of the directory.</param>
        /// <returns>RPFS File ID of created directory specification file.</returns>
        private static ulong CreateDirectorySpecificationFile(IDedupeVolume volume, string name)
        {
            #pragma warning disable SA1804 // An explicit lifetime transfer is not necessary on this element.
            using (var stream = volume.RecoveryPointFileSystem.Create(0))
            {
                var specification = CreateDirectorySpecification(name);
                stream.WriteDataContract(specification);
                return stream.Id;
            }
            #pragma warning restore SA1804 // An explicit lifetime transfer is not necessary on this element.
        }

        /// <summary>
        /// Creates the directory specification object.
        /// </summary>
        /// <param name="name">The name of the directory.</param>
        /// <returns>Directory Specification</returns>
        private static DirectorySpecification CreateDirectorySpecification(string name)
        {
            var specification = new DirectorySpecification();
            specification.Metadata.Name = name;
            specification.Metadata.Created = DateTime.UtcNow;
            specification.Metadata.Modified = DateTime.UtcNow;
            return specification;
        }

        /// <summary>
        /// Search for a FileSystemObject by name in the subdirectories and Files collections as 
        /// appropriate.
        /// </summary>
        /// <param name="name">The name of the file or directory to search for</param>
        /// <returns>A file object or directory object or null if not found</returns>
        private IFileSystemObject FindObjectByName(string name)
        {
            // Search in the local file collection first
            var childFile = _files.SingleOrDefault(f => string.Compare(f.Name, name, StringComparison.OrdinalIgnoreCase) == 0);
            if (childFile != null)
            {
                return childFile;
            }

            // Now search in the subdirectory collection
            var childDirectory =
                _subdirectories.SingleOrDefault(f => string.Compare(f.Name, name, StringComparison.OrdinalIgnoreCase) == 0);
            if (childDirectory != null)
            {
                return childDirectory;
            }

            return null;
        }

        /// <summary>
        /// Internal API to create the directory object.
        /// </summary>
        /// <param name="name">Directory name.</param>
        /// <param name="failIfExists">If true throws an exception if it exists.  Otherwise opens.</param>
        /// <returns>The directory object.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Only need to dispose on error case; on success it goes into a collection we dispose in our own Dispose method")]
        [SuppressMessage("Microsoft.Usage", "CA2208:InstantiateArgumentExceptionsCorrectly", Justification = "Due to the use of a lamda")]
        private IDirectory CreateDirectoryInternal(string name, bool failIfExists)
        {
            return WithWriteLockDo(
                () =>
                {
                    _logger.Debug("Directory '{0}' creating subdirectory '{1}'", Path, name);

                    // If the directory already exists, return it
                    var existing = this.FindObjectByName(name);
                    if (existing != null)
                    {
                        if (failIfExists)
                        {
                            // With failIfExists, any child of that name is an error, whatever its
                            // kind. Otherwise an existing file of that name is still an error, and
                            // only an existing directory is returned.
                            throw new ArgumentException(RepositoriesLocalization.FileSystemObjectWithSpecifiedNameExists, "name");
                        }

                        var existingDirectory = existing as IDirectory;
                        if (existingDirectory == null)
                        {
                            throw new ArgumentException(RepositoriesLocalization.FileObjectWithSpecifiedNameExists, "name");
                        }

                        return existingDirectory;
                    }

                    // The new specification file is written before the parent entry is added. If
                    // adding the entry fails, that file is deleted and the object disposed.
                    var newDirectory = CreateDirectory(Repository, this, name);

                    try
                    {
                        // Update the parent data and attach the new object
                        var directoryEntry = new DirectoryEntry { IsDirectory = true, SpecificationFileId = newDirectory.Id };

                        lock (_specification)
                        {
                            _specification.Entries.Add(directoryEntry);
                            Save();
                        }

                        // In memory data
                        AddSubdirectory(newDirectory);
                        UpdateParentModificationDate();
                    }
                    #pragma warning disable SA1804 // An explicit lifetime transfer is not necessary on this element.
                    catch
                    {
                        Repository.Volume.RecoveryPointFileSystem.DeleteFile(newDirectory.Id);
                        newDirectory.Dispose();
                        throw;
                    }
                    #pragma warning restore SA1804 // An explicit lifetime transfer is not necessary on this element.

                    return newDirectory;
                });
        }

        /// <summary>
        /// Internal create or open of the file object.
        /// </summary>
        /// <param name="name">The file name.</param>
        /// <param name="failIfExists">If true it will fail when exists, othrwise it opens.</param>
        /// <returns>IFile object</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Only need to dispose on error case; on success it goes into a collection we dispose in our own Dispose method")]
        [SuppressMessage("Microsoft.Usage", "CA2208:InstantiateArgumentExceptionsCorrectly", Justification = "Due to the use of a lamda")]
        private IFile CreateFileInternal(string name, bool failIfExists)
        {
            // Null or empty names are rejected before the write lock is taken.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException();
            }

            return WithWriteLockDo(
                () =>
                {
                    _logger.Debug("Requesting file '{0}' in Directory {1}", name, Path);

                    IFileSystemObject found;

                    try
                    {
                        // FindObjectByName throws InvalidOperationException when two children
                        // match the name ignoring case. It is rethrown with the name and path.
                        found = this.FindObjectByName(name);
                    }
                    catch (InvalidOperationException)
                    {
                        throw new InvalidOperationException(
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "There is more than one File named {0} in the Directory {1}",
                                name,
                                Path));
                    }

                    if (found != null)
                    {
                        if (failIfExists)
                        {
                            throw new ArgumentException(RepositoriesLocalization.FileSystemObjectWithSpecifiedNameExists, "name");
                        }

                        var existingFile = found as IFile;
                        if (existingFile == null)
                        {
                            throw new ArgumentException(RepositoriesLocalization.DirectoryWithSpecifiedNameExists, "name");
                        }

                        return existingFile;
                    }

                    _logger.Debug("Directory '{0}' creating file '{1}'", Path, name);
                    var file = File.CreateFile(Repository, this, name);

                    // Attach persists the entry. ValidateAndRepair then runs over this directory
                    // and its whole subtree, so every file creation walks every subdirectory below
                    // here. A failure in either step undoes the creation.
                    try
                    {
                        // Save the file data into the directory
                        Attach(file);

                        try
                        {
                            ValidateAndRepair();
                        }
                        catch (InvalidFileCollectionException ex)
                        {
                            _logger.ErrorException(ex, "It looks like last file ({0}) creation invalidated Directory. We will remove that file.", name);
                            _logger.Error(Environment.StackTrace);
                            throw;
                        }

                        _logger.Debug("File with Name = '{0}' and Id = '{1}' was successfully created", name, file.Id);
                    }
                    catch
                    {
                        _logger.Error("There was an exception during creation of the file '{0}'. Removing file from repository and memory.", name);
                        try
                        {
                            // Detach runs inside try/finally so CleanUp still runs if detaching
                            // throws. The original exception is then rethrown.
                            Detach(file);
                        }
                        finally
                        {
                            file.CleanUp();
                        }

                        throw;
                    }

                    return file;
                });
        }
    }
}
