/*
 * File whose version list is mirrored into a CachedFile record so that version specifications can
 * be restored from the cache. LoadFileVersions matches cached entries against the current
 * specification's entries by modification time. Matched entries are built through
 * LoadVersionsFromFileCache, and the rest go through LoadVersion. The add, remove, delete and
 * create overrides run the base operation first and then patch CachedFile.Specification.Versions;
 * errors in that patching are logged and not thrown. Newly created uncommitted versions subscribe
 * to Updated, so later specification changes are copied into their cached entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Repositories.FileAbstraction;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories.Caching
{
    public class CachingFile : File
    {
        static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public CachingFile(
            IDvmRepositoryInternal repository,
            IDirectory parent,
            CachedFile cachedFile
            )
            : base(repository, parent, cachedFile.Id)
        {
            CachedFile = cachedFile;
        }

        /// <summary>
        /// Record whose Specification.Versions list the overrides below keep aligned with this
        /// file's versions.
        /// </summary>
        public CachedFile CachedFile { get; set; }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I want catch all exceptions")]
        public override void UnsafeDeleteVersion(IFileVersionInternal version, CancellationToken cancellationToken)
        {
            // Captured before the base call so the cached entry is looked up by the number the
            // version had when deletion began.
            ulong fileVersionNumberToRemove = version.Number;
            base.UnsafeDeleteVersion(version, cancellationToken);

            try
            {
                // SingleOrDefault throws if two cached entries share the number; that error, like
                // any from Remove, is only logged because the base deletion has already run.
                var fileVersionEntry = CachedFile.Specification.Versions.SingleOrDefault(x => x.SpecificationFileId == fileVersionNumberToRemove);
                CachedFile.Specification.Versions.Remove(fileVersionEntry);
            }
            catch (Exception exception)
            {
                _logger.ErrorException(exception, "Unable to update cached file version data");
            }
        }

        /// <summary>
        /// Every element must be a CachedFileVersion: the typed foreach casts each one and throws
        /// InvalidCastException for a plain entry. Numbers are resolved once, after all versions
        /// are added.
        /// </summary>
        public void LoadVersionsFromFileCache(IEnumerable<FileVersionEntry> fileVersionEntryCollection)
        {
            foreach (CachedFileVersion currentFileVersion in fileVersionEntryCollection)
            {
                var fileVersion = Repository.RepositoryFileSystemObjectFactory.CreateFileVersion(Repository, this, currentFileVersion.SpecificationFileId, 0) as FileVersion;
                try
                {
                    fileVersion.Specification = currentFileVersion.Specification;
                    VersionsCollection.Add(fileVersion);
                }
                catch (Exception exception)
                {
                    // The version is not yet in VersionsCollection, so it is disposed here; the
                    // rethrow lets LoadFileVersions roll back and reload.
                    fileVersion.Dispose();
                    _logger.ErrorException(exception, "Failed to load file version with ID {0}", currentFileVersion.SpecificationFileId);
                    throw;
                }
            }

            ResolveVersionNumbers();
        }

        internal override void AddFileVersion(IFileVersionInternal fileVersion, FileVersionEntry fileVersionEntry)
        {
            base.AddFileVersion(fileVersion, fileVersionEntry);
            AddCachedFileVersion(fileVersion, fileVersionEntry);
        }

        internal override bool RemoveFileVersion(IFileVersionInternal fileVersion)
        {
            // The non-short-circuit & makes the cache removal run even when the base removal
            // returns false; the result is true only if both removed something.
            return base.RemoveFileVersion(fileVersion)
                & RemoveCachedFileVersion(fileVersion);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I want to catch all exceptions")]
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "That`s correct")]
        protected override void LoadFileVersions(Action progress)
        {
            // Keeps the cached metadata current before the version lists are compared.
            CachedFile.Specification.Metadata = Specification.Metadata;
            var fileVersionEntryCollection = (Specification as FileSpecification).Versions;

            // Intersect is deferred, returning distinct entries from the cached list that match a
            // specification entry by modification time. It is re-evaluated at Any, inside
            // LoadVersionsFromFileCache and in the copy loop below, each time over the collection
            // objects captured on this line.
            var intersectedVersionEntries = CachedFile.Specification.Versions.Intersect(fileVersionEntryCollection, new FileVersionEntryModifiedComparer());

            IEnumerable<FileVersionEntry> versionEntriesToLoad;

            if (intersectedVersionEntries.Any())
            {
                try
                {
                    LoadVersionsFromFileCache(intersectedVersionEntries);
                    // Rebuilds the cached list from the matched entries only, so cached entries
                    // with no current counterpart are dropped.
                    var specificationVersions = new FileVersionEntryCollection();

                    try
                    {
                        foreach (var version in intersectedVersionEntries)
                        {
                            specificationVersions.Add(version);
                        }

                        CachedFile.Specification.Versions = specificationVersions;
                    }
                    catch (Exception)
                    {
                        // Empties the cache and disposes the new list before rethrowing, so the
                        // outer catch starts from an empty cache.
                        CachedFile.Specification.Versions.Clear();
                        specificationVersions.Dispose();
                        throw;
                    }
                }
                catch (Exception exception)
                {
                    // Swallowed; the versions loaded so far are dropped and the cache is cleared,
                    // so every version loads again from the specification.
                    _logger.ErrorException(exception, "Failed to load file versions from file with ID {0}. Reloading them...", Id);
                    foreach (var version in VersionsCollection)
                    {
                        version.Dispose();
                    }

                    VersionsCollection.Clear();
                    CachedFile.Specification.Versions.Clear();
                }

                // Loads every specification entry whose id is not in the cache. For example, with
                // specification ids 1, 2 and 3 and cached matches for 1 and 2, only 3 loads here;
                // after the catch has cleared the cache, all three load.
                versionEntriesToLoad = fileVersionEntryCollection.Except(CachedFile.Specification.Versions, new FileVersionEntryIdComparer());
            }
            else
            {
                // Nothing in the cache matches, so it is emptied and every specification entry
                // loads through LoadVersion.
                CachedFile.Specification.Versions.Clear();
                versionEntriesToLoad = fileVersionEntryCollection;
            }

            foreach (var version in versionEntriesToLoad)
            {
                LoadVersion(version);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I want catch all exceptions")]
        protected override IFileVersionInternal CreateNewUncommittedVersionInternal(FileVersionCreationParameters creationParameters)
        {
            var fileVersion = base.CreateNewUncommittedVersionInternal(creationParameters);
            try
            {
                // If no specification entry has the new number, the CachedFileVersion constructor
                // throws on the null entry. The catch logs it, and the version stays uncached and
                // gets no Updated handler.
                var fileVersionEntry = (Specification as FileSpecification).Versions.SingleOrDefault(x => x.SpecificationFileId == fileVersion.Number);
                var cachedFileVersion = new CachedFileVersion(fileVersionEntry, fileVersion.Specification);
                CachedFile.Specification.Versions.Add(cachedFileVersion);
                // Keeps this version's cached specification current when the version raises
                // Updated.
                fileVersion.Updated += (sender, args) => UpdateCachedFile(args);
            }
            catch (Exception exception)
            {
                _logger.ErrorException(exception, "Unable to update cached file version data");
            }

            return fileVersion;
        }

        /// <summary>
        /// Returns a CachedFileVersion, so AddFileVersion can record it in the cache. Modified
        /// comes from the file's metadata, not from the version.
        /// </summary>
        protected override FileVersionEntry CreateNewFileVersionEntry(Core.Contracts.Repositories.IFileVersion version)
        {
            var fileVersionEntry = new CachedFileVersion
            {
                SpecificationFileId = version.Number,
                Modified = Specification.Metadata.Modified.DateTime
            };

            return fileVersionEntry;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I want to catch all exceptions")]
        void AddCachedFileVersion(IFileVersionInternal fileVersion, FileVersionEntry fileVersionEntry)
        {
            try
            {
                var cachedFileVersion = new CachedFileVersion(fileVersionEntry, fileVersion.Specification);
                CachedFile.Specification.Versions.Add(cachedFileVersion);
            }
            catch (Exception exception)
            {
                _logger.WarnException(exception, "Unable to update cached file version data");
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I want to catch all exceptions")]
        bool RemoveCachedFileVersion(IFileVersionInternal fileVersion)
        {
            // Returns false when no cached entry has the number or the lookup throws, for example
            // on duplicate numbers.
            try
            {
                var fileVersionEntry = CachedFile.Specification.Versions.SingleOrDefault(x => x.SpecificationFileId == fileVersion.Number);

                if (fileVersionEntry != null)
                {
                    return CachedFile.Specification.Versions.Remove(fileVersionEntry);
                }
            }
            catch (Exception exception)
            {
                _logger.WarnException(exception, "Unable to update cached file version data");
            }

            return false;
        }

        /// <summary>
        /// Ignores EventArgs that are not FileVersionUpdatedEventArgs. Only NullReferenceException
        /// is caught, so a duplicate-number error from SingleOrDefault reaches the code that raised
        /// Updated.
        /// </summary>
        void UpdateCachedFile(EventArgs eventArgs)
        {
            var args = eventArgs as FileVersionUpdatedEventArgs;
            var thisCachedFileSpecification = CachedFile.Specification;

            if (args == null || thisCachedFileSpecification == null)
            {
                return;
            }

            try
            {
                // An entry that is a plain FileVersionEntry becomes null through the as cast and
                // is left unchanged.
                var cachedFileVersion = thisCachedFileSpecification.Versions.SingleOrDefault(x => x.SpecificationFileId == args.Number) as CachedFileVersion;

                if (cachedFileVersion != null)
                {
                    cachedFileVersion.Specification = args.FileVersionSpecification;
                }
            }
            catch (NullReferenceException)
            {
                _logger.Warn("Cannot update cached file");
            }
        }
    }
}
