/*
 * A repository file as a chain of versions, exposed through HeadVersion and Versions. The Create
 * methods return builders that add one version: a base version, a version on top of a parent
 * version number, a rollup version, a version from raw records, or a version in the staging area.
 * Overloads that take an indexFileId tie the new version to that index file.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// A file of a repository's file system: a chain of versions, each one a recovery point of a volume.
    /// </summary>
    public interface IFile : IFileSystemObject
    {
        IFileVersion HeadVersion { get; }

        IEnumerable<IFileVersion> Versions { get; }

        IFileVersionBuilder CreateBaseVersion(FileVersionParameters parameters);

        IFileVersionRawBuilder CreateRawVersion(FileVersionParameters parameters, bool isBase);

        IFileVersionBuilder CreateVersion(FileVersionParameters parameters, ulong parentVersionNumber);

        IFileVersionBuilder CreateVersion(FileVersionParameters parameters, ulong parentVersionNumber, ulong indexFileId);

        IFileVersionBuilder CreateVersionForRollup(FileVersionParameters parameters, ulong parentVersionNumber);

        IFileVersionBuilder CreateVersionForRollup(FileVersionParameters parameters, ulong parentVersionNumber, ulong indexFileId);

        /// <summary>
        /// Returns only the base builder type, so callers get Commit, KeySize and custom metadata
        /// but no write methods.
        /// </summary>
        IFileVersionBuilderBase CreateVersionInStagingArea(FileVersionParameters parameters, ulong parentVersionNumber, StagingAreaFileVersionInfo stagingAreaFileVersionInfo);

        ulong GetFileVersionsCount();

        void RefreshModificationDate(IEnumerable<ulong> fileVersionsIds);
    }
}
