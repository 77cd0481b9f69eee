/*
 * Builds a file version whose index comes from the staging area, giving the raw builder the
 * staging entry's index file id. Commit works in a fixed order: it commits the staging entry,
 * flushes the version, and points the version at that index file before the base commit runs.
 */
using System.Diagnostics.CodeAnalysis;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Core.Implementation.Repositories.FileAbstraction
{
    public class FileVersionBuilderInStagingArea : FileVersionRawBuilder
    {
        private readonly IStagingAreaStorage _stagingAreaStorage;
        private readonly StagingAreaFileVersionInfo _stagingAreaFileVersionInfo;

        public FileVersionBuilderInStagingArea(IDvmRepositoryInternal repository, IFileVersionInternal newVersion,
                                               StagingAreaFileVersionInfo stagingAreaFileVersionInfo)
            : base (repository, newVersion, stagingAreaFileVersionInfo.IndexFileId)
        {
            _stagingAreaStorage = repository.StagingArea.StagingAreaStorage;
            _stagingAreaFileVersionInfo = stagingAreaFileVersionInfo;
        }

        public override IFileVersion Commit()
        {
            _stagingAreaStorage.CommitFileVersion(_stagingAreaFileVersionInfo);

            NewVersion.Flush();

            NewVersion.SetIndexFile(_stagingAreaFileVersionInfo.IndexFileId);

            var result = base.Commit();

            return result;
        }

        /// <summary>
        /// This is left empty, so disposing without a commit keeps the staging area entry. The base
        /// Dispose still releases the data writer.
        /// </summary>
        protected override void DeleteUncommittedVersion()
        {
            // do not delete the staging area file version (it will be dealt with by code outside of the repository)
        }
    }
}
