/*
 * Extends IRepository for deduplicated repositories on a dedupe volume. It exposes configuration,
 * specification, file system, files and staging area, and adds events for content resets and write
 * caching policy changes. It also adds network mount control, rename and reformat, background
 * tasks for the dedupe cache and file checks, and cache and statistics settings. Status is
 * redeclared with a setter, so code holding this interface can change a state that IRepository
 * only reads.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.DeferredDelete;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// A deduplicated repository on a dedupe volume.
    /// </summary>
    public interface IDvmRepository : IRepository
    {
        event EventHandler RepositoryContentsReset;

        event EventHandler RepositoryWriteCachingPolicyChanged;

        /// <summary>
        /// The state of the repository; a DVM repository's helpers set it (a cloud repository's is fixed).
        /// </summary>
        new RepositoryStatus Status { get; set; }

        RepositoryConfiguration Configuration { get; }

        RepositorySpecification Specification { get; }

        IRepositoryFileSystem FileSystem { get; }

        IEnumerable<IRepositoryFile> Files { get; }

        IStagingArea StagingArea { get; }

        bool IsNetworkRepository { get; }

        bool DirectoryAutoRepairEnabled { get; }

        string RepositoryCacheDataPath { get; }

        DeferredDeleteStatistics GetDeferredDeleteStatistics();

        void AppendFiles(ICollection<RepositoryFileSpecification> fileSpecifications);

        string ReadActualRepositoryCacheDataPath();

        bool WaitForMountChange(TimeSpan span);

        void ForceUnmountNetworkRepository();

        void Rename(string newName);

        void Reformat();

        /// <summary>
        /// Both Start methods return a Task and report progress through the callback, passing back
        /// the given state object and a double value.
        /// </summary>
        Task StartRecalculateDeduplicationCache(Action<object, double> progressCallback, object state);

        Task StartFileCheck(Guid fileId, CancellationToken token, Action<object, double> progressCallback, object state);

        void UpdateWriteCachePolicy(RepositoryUpdateWriteCachingPolicies cachingPolicies);

        IFileSystemStatistics GetStatisticsForFileSystem(ushort id);

        RepositoryCacheParameters GetRepositoryCacheParameters();

        void SetRepositoryCacheConfiguration(RepositoryCacheParameters repositoryCacheParameters);

        IDirectory GetOrCreateAgentDirectory(Guid agentId, string agentDisplayName);
    }
}
