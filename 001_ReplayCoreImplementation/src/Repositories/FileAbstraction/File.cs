/*
 * Represents one file of a repository stored in a recovery point file system (RPFS). The file
 * keeps its persisted specification, which holds metadata and one entry per version, in an RPFS
 * file whose id is this object's Id. It also keeps an in-memory list of loaded version objects.
 * Loading reads the specification, drops null entries, builds a version object per entry while
 * skipping any that fail, and then links versions to their parents by number. A new version is
 * created uncommitted, attached by adding a specification entry and saving it, and then wrapped in
 * a builder. `_rpfsFileLock` guards RPFS reads and writes, a lock on `_specification` guards entry
 * edits, and the base class read/write lock guards `_versions`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Utilities;
using Replay.Logging;

using RepositoriesLocalization = Replay.Core.Implementation.Repositories.RepositoriesLocalization;

namespace Replay.Core.Implementation.Repositories.FileAbstraction
{
    /// <summary>
    /// The constructor reads nothing from the volume, so `_specification` stays null until `Load`
    /// or the `Specification` setter runs. `Attach`, `Detach` and `RefreshModificationDate` lock on
    /// it and need it set.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "That's stupid")]
    public class File : FileSystemObject, IFileInternal
    {
        /// <summary>
        /// Shared by all instances, so log lines carry this class's name rather than a specific
        /// file's.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// In-memory copy of the persisted specification, replaced wholesale by
        /// `LoadFileSpecificationMetadata`. It also serves as the lock object for edits to its
        /// version entries.
        /// </summary>
        private FileSpecification _specification;
        /// <summary>
        /// Loaded version objects. `LoadFileVersions` and the `Versions` setter replace the list,
        /// and `Dispose` sets it to null, after which most members here fail.
        /// </summary>
        private ConcurrentList<IFileVersionInternal> _versions;
        /// <summary>
        /// Serializes opening, reading and writing this file's RPFS file across `Save`,
        /// `LoadFileSpecificationMetadata` and `GetFileVersionsCount`.
        /// </summary>
        private readonly Object _rpfsFileLock = new Object();

        #region Ctor

        public File(IDvmRepositoryInternal repository, IDirectory parent, ulong rpfsFileId)
            : base(repository, parent, rpfsFileId)
        {
            _versions = new ConcurrentList<IFileVersionInternal>();
        }

        #endregion

        #region IFile properties

        /// <summary>
        /// Picks the version with the highest `Number`. For versions numbered 1, 3 and 7 it returns
        /// 7, and with no versions it returns null. `Single` throws if two versions share the
        /// highest number.
        /// </summary>
        public IFileVersion HeadVersion
        {
            get
            {
                return WithReadLockDo(() =>
                {
                    if (_versions.Any())
                    {
                        var maxNumber = _versions.Max(v => v.Number);
                        return _versions.Single(v => v.Number == maxNumber);
                    }

                    return null;
                });
            }
        }

        public IEnumerable<IFileVersion> Versions
        {
            get
            {
                // Hands out the live list itself, so the read lock covers only fetching the
                // reference, not later enumeration by the caller.
                return WithReadLockDo(() => _versions);
            }
            set
            {
                WithWriteLockDo(() =>
                    {
                        // Builds a new list from the given sequence, so later changes to the
                        // caller's sequence do not show here. `Cast` throws `InvalidCastException`
                        // for any item that is not an `IFileVersionInternal`.
                        _versions = new ConcurrentList<IFileVersionInternal>(value.Cast<IFileVersionInternal>());
                    });
            }
        }

        public override FileSystemObjectSpecification Specification
        {
            get
            {
                return _specification;
            }
            set
            {
                // `as` turns any value that is not a `FileSpecification` into null rather than
                // throwing.
                _specification = value as FileSpecification;
            }
        }

        protected ICollection<IFileVersionInternal> VersionsCollection
        {
            get
            {
                // Same list as `Versions`, viewed as a collection of internal versions. The result
                // is null if the list does not implement that interface.
                return Versions as ICollection<IFileVersionInternal>;
            }
        }

        #endregion

        /// <summary>
        /// Both directories must share a repository. If the target already has a file of the same
        /// name, the moved file's versions are merged into it and the moved file's specification
        /// RPFS file is deleted. Otherwise the file itself is re-parented.
        /// </summary>
        public static void Move(Directory directoryFrom, Directory directoryTo, File file)
        {
            _logger.Debug(
                "Moving file {0} from directory {1} {2} to directory {3} {4}",
                file.Name,
                directoryFrom.Id,
                directoryFrom.Name,
                directoryTo.Id,
                directoryTo.Name);

            if (directoryFrom.Repository != directoryTo.Repository)
            {
                throw new InvalidOperationException("Cannot move File into another repository");
            }

            // Name match uses string equality, which is case-sensitive. A match that is not a
            // `File` becomes null and is treated as no match.
            var existingFile = directoryTo.Files.FirstOrDefault(x => x.Name == file.Name) as File;

            if (existingFile == null)
            {
                // The file is attached to the target before being detached from the source, so at
                // every step it belongs to at least one directory.
                directoryTo.Attach(file);
                file.Parent = directoryTo;
                directoryFrom.Detach(file);
            }
            else
            {
                // Merging moves every version into the existing file first, so deleting the
                // now-empty file's specification afterwards loses no versions.
                existingFile.Join(file);
                directoryFrom.Detach(file);
                file.DeleteSpecificationRpfsFile();
            }
        }

        public IFileVersionBuilder CreateBaseVersion(FileVersionParameters parameters)
        {
            // Parent number 0 marks a base version with no parent; `CreateRawVersion` uses the
            // same value when `isBase` is true.
            var creationParameters = GetFileVersionCreationParameters(parameters, 0);

            var version = CreateNewUncommittedVersion(creationParameters);
            
            return new FileVersionBuilder(Repository, parameters.EncryptionKeyId, version);
        }

        public IFileVersionRawBuilder CreateRawVersion(FileVersionParameters parameters, bool isBase)
        {
            // A non-base raw version gets `ulong.MaxValue` as its parent number instead of a real
            // parent.
            var creationParameters =
                GetFileVersionCreationParameters(
                    parameters, 
                    isBase ? 0 : ulong.MaxValue);

            var version = CreateNewUncommittedVersion(creationParameters);

            return new FileVersionRawBuilder(Repository, version, 0);
        }

        public IFileVersionBuilder CreateVersion(FileVersionParameters parameters, ulong parentVersionNumber)
        {
            // Passing null here gives the same result as the overload without an index file id,
            // since the helper's default is also null.
            var creationParameters = GetFileVersionCreationParameters(parameters, parentVersionNumber, null);

            var version = CreateNewUncommittedVersion(creationParameters);
            
            return new FileVersionBuilder(Repository, parameters.EncryptionKeyId, version);
        }

        public IFileVersionBuilder CreateVersion(FileVersionParameters parameters, ulong parentVersionNumber, ulong indexFileId)
        {
            var creationParameters = GetFileVersionCreationParameters(parameters, parentVersionNumber, indexFileId);
            var version = CreateNewUncommittedVersion(creationParameters);

            return new FileVersionBuilder(Repository, parameters.EncryptionKeyId, version);
        }

        /// <summary>
        /// Unlike `CreateVersion`, the rollup builder is not given the encryption key id from
        /// `parameters`.
        /// </summary>
        public IFileVersionBuilder CreateVersionForRollup(FileVersionParameters parameters, ulong parentVersionNumber)
        {
            var creationParameters = GetFileVersionCreationParameters(parameters, parentVersionNumber);
            
            var version = CreateNewUncommittedVersion(creationParameters);
            
            return new FileVersionBuilderRollup(Repository, version);
        }

        public IFileVersionBuilder CreateVersionForRollup(
            FileVersionParameters parameters, 
            ulong parentVersionNumber,
            ulong indexFileId)
        {
            var creationParameters = GetFileVersionCreationParameters(parameters, parentVersionNumber, indexFileId);

            var version = CreateNewUncommittedVersion(creationParameters);

            return new FileVersionBuilderRollup(Repository, version);
        }

        public IFileVersionBuilderBase CreateVersionInStagingArea(
            FileVersionParameters parameters,
            ulong parentVersionNumber,
            StagingAreaFileVersionInfo stagingAreaFileVersionInfo)
        {
            // The index file id is passed as 0 here rather than left null as in `CreateVersion`.
            var creationParameters = GetFileVersionCreationParameters(parameters, parentVersionNumber, 0);
            var version = CreateNewUncommittedVersion(creationParameters);
            return new FileVersionBuilderInStagingArea(Repository, version, stagingAreaFileVersionInfo);
        }

        #region Delete

        /// <summary>
        /// Only membership is checked before purging. This method changes neither `_versions` nor
        /// the specification's entries.
        /// </summary>
        public virtual void UnsafeDeleteVersion(IFileVersionInternal version, CancellationToken cancellationToken)
        {
            if (!_versions.Contains(version))
            {
                throw new ArgumentException(RepositoriesLocalization.VersionDoesNotBelongToFile, "version");
            }

            version.Purge(cancellationToken);
        }

        #endregion

        /// <summary>
        /// The read happens under `_rpfsFileLock`, while filtering of null entries runs afterwards
        /// outside it.
        /// </summary>
        public virtual void LoadFileSpecificationMetadata()
        {
            lock (_rpfsFileLock)
            {
                using (var rpfsFile = Repository.Volume.RecoveryPointFileSystem.Open(Id))
                {
                    _specification = rpfsFile.ReadDataContract<FileSpecification>(false);
                }
            }

            // Null entries are dropped only in memory and logged once. The next `Save` then writes
            // the filtered list back to the volume.
            if (_specification.Versions.Any(x => x == null))
            {
                _specification.Versions = new FileVersionEntryCollection(
                    _specification.Versions.Where(x => x != null));

                _logger.Error("One or more file version entries in {0} are invalid and unrecoverable. " +
                    "They have been removed from file specification.",
                    this.CanonicalPath());
            }
        }

        /// <summary>
        /// Order matters: `LoadFileVersions` iterates the specification's entries, and
        /// `ResolveVersionNumbers` needs every version loaded before it can build its lookups.
        /// `NDC.Push(Name)` tags log lines written during version loading with the file name.
        /// </summary>
        public override void Load(Action progress)
        {
            LoadFileSpecificationMetadata();

            using (NDC.Push(Name))
            {
                LoadFileVersions(progress);
                ResolveVersionNumbers();
            }
        }

        /// <summary>
        /// Matches entries whose `SpecificationFileId` is in `fileVersionsIds`, sets their
        /// `Modified` to local time, and then saves the specification and updates the parent
        /// through the parameterless overload.
        /// </summary>
        public void RefreshModificationDate(IEnumerable<ulong> fileVersionsIds)
        {
            lock (_specification)
            {
                // `ToList` takes a snapshot so the loop below can remove and re-add entries
                // without modifying the collection it is enumerating.
                var entries = _specification.Versions.Where(fv => fileVersionsIds.Contains(fv.SpecificationFileId)).ToList();

                foreach (var entry in entries)
                {
                    _specification.Versions.Remove(entry);
                    // Entry dates use local time, while `Save` stamps the specification metadata
                    // with `DateTime.UtcNow`.
                    entry.Modified = DateTime.Now;
                    _specification.Versions.Add(entry);
                }
            }

            RefreshModificationDate();
        }

        public ulong GetFileVersionsCount()
        {
            // This re-reads the specification from the volume without replacing _specification. The
            // count includes entries whose versions failed to load, but not null entries.
            lock (_rpfsFileLock)
            {
                using (var rpfsFile = Repository.Volume.RecoveryPointFileSystem.Open(Id))
                {
                    var specification = rpfsFile.ReadDataContract<FileSpecification>(false);
                    return (ulong)specification.Versions.Count(x => x != null);
                }
            }
        }

        #region Dispose Pattern

        [SuppressMessage(
            "Microsoft.Design",
            "CA1063:ImplementIDisposableCorrectly",
            Justification = "This is a non-standard implementation, but it is correct in this case.  None of these objects implement finalizers")]
        [SuppressMessage(
            "Microsoft.Usage",
            "CA1816:CallGCSuppressFinalizeCorrectly",
            Justification = "This is a non-standard implementation, but it is correct in this case.  None of these objects implement finalizers")]
        public override void Dispose()
        {
            // The null check makes a second `Dispose` skip version disposal. Each version is
            // disposed before the list that holds them.
            if (_versions != null)
            {
                foreach (var version in _versions)
                {
                    version.Dispose();
                }

                _versions.Dispose();
                _versions = null;
            }

            base.Dispose();
        }

        #endregion

        [SuppressMessage(
            "Microsoft.Naming",
            "CA2204:Literals should be spelled correctly",
            MessageId = "CreateFile",
            Justification = "It is name method")]
        public static File CreateFile(IDvmRepositoryInternal repository, IDirectory parent, string name)
        {
            ulong rpfsFileId;

            // The specification is written and its id captured inside the `using` block. If
            // writing fails, the half-created RPFS file is deleted before the original exception
            // is rethrown.
            using (var file = repository.Volume.RecoveryPointFileSystem.Create(0))
            {
                try
                {
                    var newFileSpecification = new FileSpecification();
                    newFileSpecification.Metadata.Name = name;
                    newFileSpecification.Metadata.Created = DateTime.UtcNow;
                    newFileSpecification.Metadata.Modified = DateTime.UtcNow;

                    file.WriteDataContract(newFileSpecification);

                    // The id is copied out because the RPFS file object is disposed when the
                    // `using` block ends.
                    rpfsFileId = file.Id;
                }
                catch (Exception)
                {
                    // If deletion also fails, `InvalidOperationException` and
                    // `DedupeVolumeManagerException` are logged and rethrown in place of the
                    // original error. Any other delete error is swallowed so the original
                    // exception surfaces at the outer `throw`.
                    try
                    {
                        file.Delete();
                    }
                    catch (Exception exc)
                    {
                        if (exc is InvalidOperationException || exc is DedupeVolumeManagerException)
                        {
                            _logger.Error(
                                "File creation failed and we can't remove RPFS file specification (Name = {0}, Id = {1}). Bad Specification File can left in the repository.",
                                name,
                                file.Id);

                            throw;
                        }
                    }

                    throw;
                }
            }

            // The volume is flushed after the RPFS file is closed and before the object is built
            // and loaded from it.
            repository.Volume.Flush();

            // The cast throws if the factory returns a type other than `File`.
            File newFile = (File)repository.RepositoryFileSystemObjectFactory.CreateFile(repository, parent, rpfsFileId);
            try
            {
                // If loading fails, `CleanUp` disposes the object and deletes its specification
                // RPFS file, then the load error is rethrown.
                newFile.Load();
                return newFile;
            }
            catch
            {
                _logger.Error("File.CreateFile(...) method failed to create file with Name = '{0}'.", name);

                if (newFile != null)
                {
                    newFile.CleanUp();
                }

                throw;
            }
        }

        /// <summary>
        /// Disposal runs first, so the in-memory versions are released even when deleting the RPFS
        /// file fails. Every delete error is rethrown, but only the two listed types are logged
        /// first.
        /// </summary>
        public void CleanUp()
        {
            Dispose();
            try
            {
                DeleteSpecificationRpfsFile();
            }
            catch (Exception exc)
            {
                if (exc is InvalidOperationException || exc is DedupeVolumeManagerException)
                {
                    _logger.ErrorException(
                        exc,
                        "We created file (Name = {0}, Id = {1}) but we couldn't remove it in error-cleanup. Bad File can left in repository.",
                        Name,
                        Id);

                    throw;
                }

                throw;
            }
        }

        /// <summary>
        /// The entry is added and saved under the specification lock. The version joins `_versions`
        /// only after the save succeeds, so the in-memory list never holds a version that lacks a
        /// saved entry.
        /// </summary>
        public void Attach(IFileVersionInternal version)
        {
            lock (_specification)
            {
                var entry = CreateNewFileVersionEntry(version);
                _specification.Versions.Add(entry);

                try
                {
                    Save();
                }
                catch (Exception exc)
                {
                    _logger.ErrorException(exc, "Failed to save file specification");

                    // Rolls back the in-memory entry so the entry list does not keep an entry that
                    // failed to save.
                    _specification.Versions.Remove(entry);
                    throw;
                }
            }

            _versions.Add(version);

            UpdateParentModificationDate();
        }

        /// <summary>
        /// Throws for a version not in `_versions`. Entries are matched by `SpecificationFileId`
        /// equal to the version number, the key set in `CreateNewFileVersionEntry`.
        /// </summary>
        public void Detach(IFileVersionInternal version)
        {
            if (!_versions.Contains(version))
            {
                throw new ArgumentException(RepositoriesLocalization.VersionDoesNotBelongToFile, "version");
            }

            lock (_specification)
            {
                // `SingleOrDefault` throws if two entries carry the same id. With no match,
                // nothing is saved, but the version is still removed from the list below.
                var fileVersionToRemove = _specification.Versions.SingleOrDefault(
                    x => x.SpecificationFileId == version.Number);

                if (fileVersionToRemove != null)
                {
                    _specification.Versions.Remove(fileVersionToRemove);
                    Save();
                }
            }
            
            RemoveFileVersion(version);

            UpdateParentModificationDate();
        }

        /// <summary>
        /// `Save` stamps `Metadata.Modified` with the current UTC time, so this bumps the file's
        /// modification date. The specification lock keeps concurrent entry edits out while it is
        /// copied.
        /// </summary>
        public override void RefreshModificationDate()
        {
            lock (_specification)
            {
                Save();
            }

            UpdateParentModificationDate();
        }

        public void Join(File file)
        {
            // `ToList` snapshots the source's versions because `FileVersion.Move` changes that
            // list during the loop. `Cast` throws if a version is not a `FileVersion`.
            foreach (var fileVersion in file.Versions.Cast<FileVersion>().ToList())
            {
                FileVersion.Move(file, this, fileVersion);
            }
        }

        [SuppressMessage(
            "Microsoft.Reliability",
            "CA2000:Dispose objects before losing scope",
            Justification = "Close enough.  If Delete throws, we've got bigger problems than a ReaderWriterLockSlim going to finalization")] 
        internal IFileVersionInternal CreateNewUncommittedVersion(
            FileVersionCreationParameters creationParameters)
        {
            // Entry point used by every `Create*Version` method here; it delegates to the
            // overridable `CreateNewUncommittedVersionInternal`.
            return CreateNewUncommittedVersionInternal(creationParameters);
        }

        /// <summary>
        /// The entry argument is unused in this class; only the version is stored.
        /// </summary>
        internal virtual void AddFileVersion(IFileVersionInternal fileVersion, FileVersionEntry fileVersionEntry)
        {
            _versions.Add(fileVersion);
        }

        internal virtual bool RemoveFileVersion(IFileVersionInternal fileVersion)
        {
            return _versions.Remove(fileVersion);
        }

        protected virtual void LoadFileVersions(Action progress)
        {
            // Replaces the list, sized to the entry count, before loading. Entries whose versions
            // fail to load leave it shorter than that count.
            _versions = new ConcurrentList<IFileVersionInternal>(_specification.Versions.Count);

            foreach (var fileVersionEntry in _specification.Versions)
            {
                LoadVersion(fileVersionEntry);
                // Each entry counts as progress whether or not its version loaded, and the shared
                // counter is incremented only when a callback is supplied.
                if (progress != null)
                {
                    Repository.FileSystemInternal.IncrementAlreadyLoadedFileVersions();
                    progress();
                }
            }
        }

        /// <summary>
        /// Only `_rpfsFileLock` is taken here. Callers in this class that edit entries already hold
        /// the lock on `_specification`.
        /// </summary>
        protected override void Save()
        {
            lock (_rpfsFileLock)
            {
                using (var rpfsFile = Repository.Volume.RecoveryPointFileSystem.Open(Id))
                {
                    // The modification date is set on the live specification before copying, so
                    // both memory and the volume carry the new date.
                    _specification.Metadata.Modified = DateTime.UtcNow;

                    // write Shallow Copy Specification instead of the specificaiton itself
                    // - to prevent serialization error when serializing specification which can be modified during writing (by another thread)
                    var specificaitonCopy = _specification.ShallowCopy();

                    rpfsFile.WriteDataContract(specificaitonCopy);
                }
            }
        }

        [SuppressMessage(
            "Microsoft.Reliability",
            "CA2000:Dispose objects before losing scope",
            Justification = "Close enough.  If Delete throws, we've got bigger problems than a ReaderWriterLockSlim going to finalization")] 
        protected virtual IFileVersionInternal CreateNewUncommittedVersionInternal(
            FileVersionCreationParameters creationParameters)
        {
            // Creation and attachment run under the base write lock. If attaching fails, the new
            // version is deleted and disposed before the error is rethrown, so no half-attached
            // version stays behind.
            return WithWriteLockDo(() =>
            {
                var fileVersion = FileVersion.CreateNewUncommitted(Repository, this, creationParameters);
                try
                {
                    Attach(fileVersion);
                }
                catch (Exception exc)
                {
                    _logger.ErrorException(exc, "Failed to add new file version");

                    fileVersion.Delete(default(CancellationToken), true);
                    fileVersion.Dispose();
                    throw;
                }

                return fileVersion;
            });
        }

        protected virtual FileVersionEntry CreateNewFileVersionEntry(IFileVersion version)
        {
            // The entry records only the version number, which `Detach`, `RefreshModificationDate`
            // and `LoadVersion` later use as its key.
            var entry = new FileVersionEntry
            {
                SpecificationFileId = version.Number
            };

            return entry;
        }

        [SuppressMessage(
            "Microsoft.Reliability",
            "CA2000:Dispose objects before losing scope",
            Justification = "That`s correct")]
        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "I don't want any error loading a version to stop the load of the file")]
        protected virtual void LoadVersion(FileVersionEntry fileVersionEntry)
        {
            // The version object is built from the entry's `SpecificationFileId`.
            var fileVersion =
                (IFileVersionInternal)Repository.RepositoryFileSystemObjectFactory.CreateFileVersion(
                    Repository,
                    this,
                    fileVersionEntry.SpecificationFileId,
                    0);
            // A version that fails to load is disposed and logged, and the error is not rethrown.
            // The file loads with the remaining versions, and the failed entry stays in the
            // specification.
            try
            {
                fileVersion.Load();

                AddFileVersion(fileVersion, fileVersionEntry);
            }
            catch (Exception exc)
            {
                fileVersion.Dispose();
                _logger.ErrorException(exc, "Failed to load version described by RPFS file ID {0}", fileVersionEntry.SpecificationFileId);
            }
        }

        /// <summary>
        /// Builds two maps over all loaded versions: number to version, and parent number to child
        /// versions. Each version then resolves against the complete maps. For versions 1 (parent
        /// 0), 2 (parent 1) and 3 (parent 1), the maps are {1, 2, 3} and {0: [1], 1: [2, 3]}.
        /// </summary>
        protected void ResolveVersionNumbers()
        {
            var versionLookup = new Dictionary<ulong, IFileVersionInternal>();
            var childLookup = new Dictionary<ulong, List<IFileVersionInternal>>();
            foreach (var version in _versions)
            {
                // `Dictionary.Add` throws `ArgumentException` if two loaded versions share a
                // number.
                versionLookup.Add(version.Number, version);

                List<IFileVersionInternal> childList;
                if (childLookup.ContainsKey(version.Specification.ParentNumber))
                {
                    childList = childLookup[version.Specification.ParentNumber];
                    childList.Add(version);
                }
                else
                {
                    childList = new List<IFileVersionInternal>
                    {
                        version
                    };

                    childLookup.Add(version.Specification.ParentNumber, childList);
                }
            }

            // A second pass is needed because a version may refer to parents or children that
            // appear later in the list.
            foreach (var version in _versions)
            {
                version.ResolveVersionNumbers(versionLookup, childLookup);
            }
        }

        protected override void LogContent()
        {
            // Writes one debug message listing every version number, each on its own line.
            const string UnformattedMessage = "Content of file {0} {1}:\n{2}";
            var builder = new StringBuilder();
            foreach (var version in Versions)
            {
                builder.AppendFormat(CultureInfo.InvariantCulture, "- file version {0}" + Environment.NewLine, version.Number);
            }

            _logger.Debug(UnformattedMessage, Id, Name, builder.ToString());
        }

        /// <summary>
        /// The third constructor argument is always null here, and `indexFileId` defaults to null
        /// when a caller omits it.
        /// </summary>
        private static FileVersionCreationParameters GetFileVersionCreationParameters(FileVersionParameters parameters, ulong parentVersionNumber, ulong? indexFileId = null)
        {
            var creationParameters = new FileVersionCreationParameters(parameters, parentVersionNumber, null, indexFileId);
            return creationParameters;
        }
    }
}
