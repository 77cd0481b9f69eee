/*
 * Keeps the optimization state of one DVM repository and hands out optimizers that rebuild the
 * index files of the volume images listed in its plan. Initialize must be called first, because
 * every other member reads the repository through a property that throws until then. EmitOptimizer
 * pairs the unfinished, uncanceled plan entries with the repository's current volume images and
 * remembers the optimizer it returns, which CurrentState consults. The nested optimizer walks the
 * entries in order with one rebuilder at a time, reporting each entry's progress back to the plan
 * builder. Interrupt and Cancel stop it from other threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.RecoveryPoints.RepositoryOptimization
{
    /// <summary>
    /// Optimizes one DVM repository by rebuilding the index files of its volume images. The plan
    /// (one progress entry per volume image, kept on disk by the plan builder) survives restarts,
    /// so an interrupted optimization goes on where it stopped.
    /// </summary>
    public class RepositoryOptimizationManager : IRepositoryOptimizationManager
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IConfigurationService _configurationService;
        private readonly IOptimizationPlanBuilder _optimizationPlanBuilder;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly IRepositoriesProvider _repositoriesProvider;
        /// <summary>
        /// Guards _currentOptimizer, which EmitOptimizer replaces while CurrentState may be reading
        /// it on another thread.
        /// </summary>
        private readonly object _optimizerLock = new object();

        private IDvmRepository _repository;
        /// <summary>
        /// The last optimizer emitted; it stays referenced after it finishes, and its IsDone flag
        /// tells CurrentState whether it is still running.
        /// </summary>
        private RepositoryOptimizer _currentOptimizer;

        public RepositoryOptimizationManager(
            IConfigurationService configurationService,
            IOptimizationPlanBuilder optimizationPlanBuilder,
            IRecoveryPointsProvider recoveryPointsProvider,
            IRepositoriesProvider repositoriesProvider)
        {
            _configurationService = configurationService;
            _optimizationPlanBuilder = optimizationPlanBuilder;
            _recoveryPointsProvider = recoveryPointsProvider;
            _repositoriesProvider = repositoriesProvider;
        }

        public bool HasOptimizationPlan
        {
            // A plan holding zero volume images counts as no plan.
            get { return _optimizationPlanBuilder.GetVolumeImageCountInPlanForRepository(Repository) != 0; }
        }

        /// <summary>
        /// Optimizing while an optimizer runs; not optimized while a plan has unfinished entries;
        /// optimized otherwise.
        /// </summary>
        public RepositoryOptimizationState CurrentState
        {
            get
            {
                lock (_optimizerLock)
                {
                    // Only the optimizer check is done under the lock; the plan is read afterwards
                    // without it.
                    if (_currentOptimizer != null && !_currentOptimizer.IsDone)
                    {
                        return RepositoryOptimizationState.Optimizing;
                    }
                }

                // HasOptimizationPlan is checked first, so GetPlan is only called when the builder
                // reports entries; a plan whose every entry is finished or canceled counts as
                // optimized.
                if (HasOptimizationPlan && _optimizationPlanBuilder.GetPlan(Repository).Any(x => !x.Finished && !x.Canceled))
                {
                    return RepositoryOptimizationState.NotOptimized;
                }

                return RepositoryOptimizationState.Optimized;
            }
        }

        private IDvmRepository Repository
        {
            get
            {
                if (_repository == null)
                {
                    throw new InvalidOperationException("The optimization manager is not initialized with a repository");
                }

                return _repository;
            }
        }

        public void Initialize(IDvmRepository dvmRepository)
        {
            if (dvmRepository == null)
            {
                throw new ArgumentNullException("dvmRepository");
            }

            _repository = dvmRepository;
        }

        public void DeleteExistingOptimizationPlan()
        {
            _optimizationPlanBuilder.ClearExistingPlanIfAny(Repository);
        }

        public void BuildOptimizationPlan()
        {
            // Apart from the GetPlan call, this method only logs the entry count.
            var plan = _optimizationPlanBuilder.GetPlan(Repository);
            _logger.Debug("Optimization plan of repository '{0}' holds {1} volume image(s)", Repository.Name, plan.Count);
        }

        /// <summary>
        /// An optimizer for the entries of the plan that are neither finished nor canceled.
        /// </summary>
        public IRepositoryOptimizer EmitOptimizer()
        {
            // The entries are copied into a list, so the optimizer works on a fixed set chosen at
            // this moment.
            var entries = _optimizationPlanBuilder.GetPlan(Repository).Where(x => !x.Finished && !x.Canceled).ToList();
            // Volume images from all recovery points are keyed by Id, and ToDictionary throws on a
            // duplicate Id. Images that are not IVolumeImageInternal are left out, so Do treats
            // their entries like deleted images.
            var volumeImages = _recoveryPointsProvider.QueryRecoveryPoints(Repository)
                .Values
                .SelectMany(x => x.VolumeImages)
                .OfType<IVolumeImageInternal>()
                .ToDictionary(x => x.Id, x => x);

            lock (_optimizerLock)
            {
                // Each call replaces the tracked optimizer; an older one that is still running is
                // no longer seen by CurrentState.
                _currentOptimizer = new RepositoryOptimizer(this, entries, volumeImages);
                return _currentOptimizer;
            }
        }

        private sealed class RepositoryOptimizer : IRepositoryOptimizer
        {
            private readonly RepositoryOptimizationManager _manager;
            private readonly IList<VolumeImageIndexRebuildingProgressInfo> _entries;
            private readonly IDictionary<string, IVolumeImageInternal> _volumeImages;
            private readonly object _lock = new object();
            /// <summary>
            /// The rebuilder now running, so that Interrupt and Cancel from another thread can
            /// reach it; it is null between entries.
            /// </summary>
            private IVolumeImageIndexRebuilder _currentRebuilder;
            /// <summary>
            /// Set by Interrupt or Cancel; Do checks it before and after each entry and stops at
            /// the next check.
            /// </summary>
            private bool _stopped;

            public RepositoryOptimizer(
                RepositoryOptimizationManager manager,
                IList<VolumeImageIndexRebuildingProgressInfo> entries,
                IDictionary<string, IVolumeImageInternal> volumeImages)
            {
                _manager = manager;
                _entries = entries;
                _volumeImages = volumeImages;
            }

            public bool IsDone { get; private set; }

            /// <summary>
            /// The work left: each entry's total less what an earlier run already did.
            /// </summary>
            public ulong TotalWork
            {
                get
                {
                    // For each entry, the total less the offset already reached, floored at 0: an
                    // entry of 1000 at offset 400 adds 600, and one at offset 1200 adds 0.
                    return (ulong)_entries.Sum(x => Math.Max(0L, x.TotalWork - x.OffsetInOriginalIndexFile));
                }
            }

            public void Do(Action<ulong> progress)
            {
                try
                {
                    foreach (var entry in _entries)
                    {
                        IVolumeImageInternal volumeImage;
                        if (!_volumeImages.TryGetValue(entry.VolumeImageId, out volumeImage))
                        {
                            // The image was deleted after the plan was built; nothing is left to do for it.
                            entry.Finished = true;
                            // The finished entry is saved through the plan builder, so later runs
                            // skip it.
                            _manager._optimizationPlanBuilder.VolumeImageIndexRebuildingProgressInfoUpdated(entry);
                            continue;
                        }

                        // Each entry gets its own rebuilder, which reports the entry's progress to
                        // the plan builder and is disposed before the next entry starts.
                        using (var rebuilder = new VolumeImageIndexRebuilder(
                                   volumeImage,
                                   entry,
                                   _manager._optimizationPlanBuilder.VolumeImageIndexRebuildingProgressInfoUpdated,
                                   _manager._repositoriesProvider))
                        {
                            lock (_lock)
                            {
                                // A stop that came while the rebuilder was being created is
                                // honored before any work is done; the using still disposes the
                                // rebuilder.
                                if (_stopped)
                                {
                                    return;
                                }

                                _currentRebuilder = rebuilder;
                            }

                            // Runs outside the lock, so that Interrupt and Cancel can take the
                            // lock and reach the rebuilder while it works.
                            rebuilder.Do(progress);

                            lock (_lock)
                            {
                                _currentRebuilder = null;
                                if (_stopped)
                                {
                                    return;
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // IsDone is set however Do ends, whether by completion, stop or exception, so
                    // CurrentState stops reporting Optimizing.
                    IsDone = true;
                }
            }

            public void Interrupt()
            {
                lock (_lock)
                {
                    _stopped = true;
                    if (_currentRebuilder != null)
                    {
                        _currentRebuilder.Interrupt();
                    }
                }
            }

            /// <summary>
            /// Works the same as Interrupt, except that the running rebuilder is canceled rather
            /// than interrupted.
            /// </summary>
            public void Cancel()
            {
                lock (_lock)
                {
                    _stopped = true;
                    if (_currentRebuilder != null)
                    {
                        _currentRebuilder.Cancel();
                    }
                }
            }

            public void Dispose()
            {
                // Disposing stops a Do still running on another thread at its next check and marks
                // the optimizer done.
                Interrupt();
                IsDone = true;
            }
        }
    }
}
