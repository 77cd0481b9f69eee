namespace Replay.Core.Implementation.RecoveryPoints
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Replay.Common.Contracts;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.Repositories;
    using Replay.Logging;

    /// <summary>
    /// Loads the recovery points of one repository: the derived loader reads the volume images of the repository
    /// into <see cref="VolumeImages"/>; this class then links each image to the image it is built on and adds them
    /// all to the catalog, which gathers them into recovery points.
    /// </summary>
    public abstract class RecoveryPointsLoaderBase : IRecoveryPointsLoader
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IRecoveryPointsStorage _recoveryPointsStorage;

        private readonly IRepository _repository;

        private bool _disposed;

        protected RecoveryPointsLoaderBase(IRecoveryPointsStorage recoveryPointsStorage, IRepository repository, IRecoveryPointsFactory recoveryPointsFactory)
        {
            _recoveryPointsStorage = recoveryPointsStorage;
            _repository = repository;
            RecoveryPointsFactory = recoveryPointsFactory;
            VolumeImages = new ConcurrentBag<IVolumeImageInternal>();
        }

        /// <summary>
        /// Gets the volume images read from the repository; the derived loaders add to it, from several threads at once.
        /// </summary>
        protected ConcurrentBag<IVolumeImageInternal> VolumeImages { get; private set; }

        protected IRecoveryPointsFactory RecoveryPointsFactory { get; private set; }

        public void LoadRecoveryPoints(CancellationToken cancellationToken, ProgressCallback progressCallback)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }

            _logger.Info("Loading recovery points from repository '{0}'", _repository.Id);

            var loadTask = Task.Factory.StartNew(
                () => LoadRepositoryVolumeImages(cancellationToken, progressCallback),
                cancellationToken,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);

            try
            {
                loadTask.Wait();
            }
            catch (AggregateException)
            {
                // The outcome of the task is handled by OnLoadingTaskCompleted.
            }

            OnLoadingTaskCompleted(loadTask);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Reads the volume images of the repository into <see cref="VolumeImages"/>.
        /// </summary>
        protected abstract void LoadRepositoryVolumeImages(CancellationToken cancellationToken, ProgressCallback progressCallback);

        /// <summary>
        /// Logs what the counters of the loader have counted since they were last reset, and resets them.
        /// </summary>
        protected abstract void ReportAndResetPerformanceCounters(string whatExactlyFinished);

        /// <summary>
        /// Runs once the reading of the volume images is over: a failed or canceled reading throws; otherwise the
        /// images are linked into chains and added to the catalog.
        /// </summary>
        protected virtual void OnLoadingTaskCompleted(Task repositoryLoadTask)
        {
            if (repositoryLoadTask.IsCanceled)
            {
                throw new OperationCanceledException();
            }

            if (repositoryLoadTask.IsFaulted)
            {
                _logger.ErrorException(repositoryLoadTask.Exception, "Loading volume images from repository '{0}' failed", _repository.Id);
                throw repositoryLoadTask.Exception;
            }

            // On a refresh, an image the catalog holds already is linked as the catalog holds it; only new images are added.
            var volumeImages = VolumeImages.Select(x => _recoveryPointsStorage.FindVolumeImage(x.Id) as IVolumeImageInternal ?? x).ToList();
            var newVolumeImages = volumeImages.Where(x => _recoveryPointsStorage.FindVolumeImage(x.Id) == null).ToList();
            LinkVolumeImages(volumeImages);
            AddToCatalog(newVolumeImages);
            ReportAndResetPerformanceCounters("Adding volume images to the recovery points");
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                VolumeImages = new ConcurrentBag<IVolumeImageInternal>();
                _disposed = true;
            }
        }

        /// <summary>
        /// Links each image to the image of the same volume it is built on (by the numbers of their snapshots) and to
        /// the images built on it.
        /// </summary>
        private static void LinkVolumeImages(IEnumerable<IVolumeImageInternal> volumeImages)
        {
            foreach (var volume in volumeImages.GroupBy(x => new { x.AgentId, x.DriverVolumeId }))
            {
                var volumesDictionary = new Dictionary<ulong, IVolumeImageInternal>();
                var childVolumesDictionary = new Dictionary<ulong, List<IVolumeImageInternal>>();

                foreach (var volumeImage in volume)
                {
                    var number = volumeImage.VolumeSnapshot.Number;
                    if (volumesDictionary.ContainsKey(number))
                    {
                        _logger.Warn("Volume image '{0}' has the same snapshot number {1} as '{2}'; it is not linked", volumeImage.NameForLog, number, volumesDictionary[number].NameForLog);
                        continue;
                    }

                    volumesDictionary.Add(number, volumeImage);

                    if (volumeImage.PreviousEpochNumber != 0)
                    {
                        List<IVolumeImageInternal> children;
                        if (!childVolumesDictionary.TryGetValue(volumeImage.VolumeSnapshot.ParentNumber, out children))
                        {
                            children = new List<IVolumeImageInternal>();
                            childVolumesDictionary.Add(volumeImage.VolumeSnapshot.ParentNumber, children);
                        }

                        children.Add(volumeImage);
                    }
                }

                foreach (var volumeImage in volumesDictionary.Values)
                {
                    volumeImage.LoadRelatives(volumesDictionary, childVolumesDictionary);
                }
            }
        }

        private void AddToCatalog(IEnumerable<IVolumeImageInternal> volumeImages)
        {
            var added = 0;
            foreach (var volumeImage in volumeImages.OrderBy(x => x.UtcCreatedTimestamp))
            {
                try
                {
                    _recoveryPointsStorage.AddVolumeImage(volumeImage);
                    added++;
                }
                catch (InvalidOperationException exception)
                {
                    // A duplicate image is left out; the rest of the repository still loads.
                    _logger.ErrorException(exception, "Volume image '{0}' was not added to the recovery points", volumeImage.NameForLog);
                }
            }

            _logger.Info("{0} volume images of repository '{1}' added to the recovery points", added, _repository.Id);
        }
    }
}
