/*
 * Merges a chain of at least two volume images by collecting the snapshot behind each image and
 * handing the whole list to one snapshot merger. The merge runs as a task whose result is awaited
 * synchronously, so the call blocks until it completes or fails. The merged snapshot is then
 * wrapped in a new image built for the repository and agent association of the last image in the
 * chain. Only the snapshots are merged here; everything else is copied from that last image.
 */
namespace Replay.Core.Implementation.Rollup
{
    using System;
    using System.Linq;
    using System.Threading;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
    using Replay.Core.Contracts.Repositories;
    using Replay.Core.Contracts.Rollup;
    using Replay.Core.Implementation.RecoveryPoints;
    using Replay.Logging;

    /// <summary>
    /// Merges a chain of volume images into one image: the snapshots of the chain are merged by the merger that suits
    /// their repository, and the result becomes a new (not yet committed) image of the newest image of the chain.
    /// </summary>
    public class VolumeImagesMerger : IVolumeImagesMerger
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IVolumeSnapshotMergerFactory _volumeSnapshotMergerFactory;
        private readonly IVolumeImageFactory _volumeImageFactory;
        private readonly IRepositoriesProvider _repositoriesProvider;

        public VolumeImagesMerger(IVolumeSnapshotMergerFactory volumeSnapshotMergerFactory, IVolumeImageFactory volumeImageFactory, IRepositoriesProvider repositoriesProvider)
        {
            _volumeSnapshotMergerFactory = volumeSnapshotMergerFactory;
            _volumeImageFactory = volumeImageFactory;
            _repositoriesProvider = repositoriesProvider;
        }

        public IVolumeImage MergeVolumeImages(VolumeImagesChainCollection chain, CancellationToken cancellationToken, Action<ulong, ulong, string> progressCallback)
        {
            if (chain == null)
            {
                throw new ArgumentNullException(nameof(chain));
            }

            // A chain of zero or one image is refused before any snapshot is read.
            if (chain.Count < 2)
            {
                throw new InvalidOperationException(RollupLocalization.NumberOfVolumeImagesIsNotEnoughToPerformMerge);
            }

            // The last element is taken as the newest image, so the chain must be ordered oldest
            // first.
            var newest = chain[chain.Count - 1];
            // Every image must be an IVolumeImageInternal, otherwise Cast throws
            // InvalidCastException while the list is built.
            var snapshots = chain.Cast<IVolumeImageInternal>().Select(x => x.VolumeSnapshot).ToList();

            _logger.Debug("Merging {0} volume images into '{1}'", chain.Count, newest.DisplayName);

            IImplementationDependentVolumeSnapshot mergedSnapshot;
            // The merger is disposed when the block ends, whether the merge succeeded or threw.
            using (var merger = _volumeSnapshotMergerFactory.CreateStrong(snapshots))
            {
                try
                {
                    // Result blocks this thread, and any failure of the task arrives wrapped in an
                    // AggregateException.
                    mergedSnapshot = merger.StartMerge(cancellationToken, progressCallback).Result;
                }
                catch (AggregateException exception)
                {
                    // A single inner failure is rethrown on its own so callers can catch its real
                    // type; several are rethrown together as the aggregate.
                    throw exception.InnerExceptions.Count == 1 ? exception.InnerException : exception;
                }
            }

            // The repository is looked up only after the merge has succeeded.
            var repository = _repositoriesProvider.AllRepositories[newest.RepositoryId];
            return _volumeImageFactory.Create(repository, newest.AgentAssociation, mergedSnapshot);
        }
    }
}
