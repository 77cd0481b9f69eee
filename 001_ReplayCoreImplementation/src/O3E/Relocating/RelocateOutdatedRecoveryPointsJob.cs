/*
 * Moves an agent's older recovery points from its local O3E repository to a target repository as a
 * cancelable child background job, then deletes the local originals through a rollup delete plan.
 * DoJob runs the steps in order. It checks that the target is online, builds per-volume relocation
 * chains in CreateJobPlan, creates one relocation worker per volume group and builds the deletion
 * plan. It then refuses ranges holding seed-drive points and locks the affected images. While
 * their ids are registered as in use, it removes obsolete-marked images already in the target,
 * migrates, and deletes. Every later step reads the collections CreateJobPlan fills, so it must
 * run first. Locks are released in DoJob's finally block and again on Dispose.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Text;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Contracts.O3EFileSystem.Data;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions.VolumeImages;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.Relocating;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs.Resources;
using Replay.Core.Implementation.GlobalSync;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Rollup;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

#endregion

namespace Replay.Core.Implementation.O3E.Relocating
{
    /// <summary>
    ///     Provides relocation of the previously outdated recovery points to the other repository.
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.RelocateOutdatedRecoveryPoints, IsCancelable = true,
        JobProgressUnitName = "bytes")]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
        Justification = "Calm down. I know what I'm doing!")]
    public class RelocateOutdatedRecoveryPointsJob : ChildBackgroundJob, IRelocateOutdatedRecoveryPointsJob
    {
        #region Fields

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        ///     Cell that should be deleted in the target repository
        /// </summary>
        private readonly GranularityCell _cellToDelete;

        /// <summary>
        ///     Defines all chain that requered to relocate. The first dimention of dictionary is ChainRoot, the
        ///     second dimention of dictionary is all volume images in chain excluding ChainRoot
        /// </summary>
        private readonly Dictionary<Guid, Dictionary<IVolumeImage, VolumeImagesChainCollection>> _chainsToRelocate =
            new Dictionary<Guid, Dictionary<IVolumeImage, VolumeImagesChainCollection>>();

        /// <summary>
        ///     Required configuration to relocate volumes.
        /// </summary>
        private readonly VolumesRelocationConfiguration _volumesRelocationConfiguration;

        /// <summary>
        ///     Represents volume images that couldn't be fully relocated, however all data is still present on the target
        ///     repository. Such images are considered as service images as since they provide data consistency
        /// </summary>
        private readonly List<IVolumeImage> _serviceVolumeImages = new List<IVolumeImage>();

        /// <summary>
        /// One worker per volume group that has chain images to copy; the workers run in list order
        /// during migration and are disposed with the job.
        /// </summary>
        private readonly List<IVolumesRelocationWorker> _workers = new List<IVolumesRelocationWorker>();

        /// <summary>
        ///     Represents all volume images locks that was taken on the start of the job
        /// </summary>
        private readonly IList<IVolumeImageLock> _volumeImageLocks = new List<IVolumeImageLock>();

        /// <summary>
        /// This field and the executor and planner below are null until DoJob asks RollupFactory
        /// for them, and they are read back through the matching properties.
        /// </summary>
        private IRollupCellCalculator _rollupCalculator;
        private ICellRollupExecutor _cellRollupExecutor;
        private ICellRollupPlanner _planner;
        private CellRollupPlan _deletionPlan;
        private IO3ERepositoryInternal _targetRepository;
        /// <summary>
        /// Filled at the end of CreateJobPlan. Each image is flagged obsolete just before the
        /// deletion rollup runs, and each one is locked by LockVolumeImages.
        /// </summary>
        private List<IVolumeImage> _volumeImagesToDelete = new List<IVolumeImage>();
        /// <summary>
        /// The agent's images already present in the target repository. CreateJobPlan sets it, each
        /// worker gets this same list instance, and ManageRelocationRelatedMarkers re-queries it
        /// after migration.
        /// </summary>
        private List<IVolumeImage> _relocatedVolumeImages = new List<IVolumeImage>();
        /// <summary>
        /// Images of this agent in the target whose header is still obsolete; DoPreJobCleanup
        /// deletes them before a new migration starts.
        /// </summary>
        private List<IVolumeImage> _leftoverVolumeImages = new List<IVolumeImage>();

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Only stores fixed relocation settings and the time cell; all repository access waits
        /// until DoJob.
        /// </summary>
        public RelocateOutdatedRecoveryPointsJob(RelocateOutdatedRecoveryPointsJobRequest request)
            : base(request)
        {
            // Hard-coded worker settings: four hours maximum, up to eight parallel relocations,
            // three retries fifteen seconds apart, and no check of migrated data.
            _volumesRelocationConfiguration = new VolumesRelocationConfiguration
            {
                IsNightlyJobEnabled = true,
                MaxExecutionTime = TimeSpan.FromHours(4),
                MaxParallelRelocations = 8,
                PerformMigratedDataCheck = false,
                RetryCount = 3,
                RetryInterval = TimeSpan.FromSeconds(15)
            };

            // The request's bounds become the cell handed to the planner and calculator when the
            // deletion plan is built.
            _cellToDelete = new GranularityCell
            {
                LowerBound = Request.LowerRelocationBound,
                UpperBound = Request.UpperRelocationBound
            };
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        ///     Request that was processed by this job.
        /// </summary>
        public new RelocateOutdatedRecoveryPointsJobRequest Request
        {
            // ReSharper disable once InconsistentNaming
            get { return (RelocateOutdatedRecoveryPointsJobRequest)base.Request; }
        }

        /// <summary>
        ///     Recovery points storage.
        /// </summary>
        [ExternalDependency]
        public IRecoveryPointsStorage RecoveryPointsProvider { get; set; }

        /// <summary>
        ///     Provider of all repositories.
        /// </summary>
        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        [ExternalDependency] public IVolumeRelocationWorkerFactory WorkerFactory { get; set; }

        [ExternalDependency] public IRollupHelper RollupHelper { get; set; }

        [ExternalDependency] public IRollupFactory RollupFactory { get; set; }

        [ExternalDependency] public IO3ERepositoryService O3ERepositoryService { get; set; }

        [ExternalDependency] public IUsedVolumeImageIdsRegistry UsedVolumeImageIdsRegistry { get; set; }

        /// <summary>
        /// Null before DoJob has run, since the factory calls happen there.
        /// </summary>
        public IRollupCellCalculator RollupCalculator => _rollupCalculator;

        public ICellRollupExecutor CellRollupExecutor => _cellRollupExecutor;

        public ICellRollupPlanner Planner => _planner;

        /// <summary>
        /// Ids of every image held in a relocation chain, plus the ids of those images' children
        /// that sit in no chain. For example, if the chains hold A and B and B's children are C and
        /// D with C in a chain, D's id is appended.
        /// </summary>
        public IEnumerable<string> UsedVolumeImagesIds
        {
            get
            {
                // The Where recomputes the flattened chain images for every candidate child, so a
                // child already relocated alongside its parent is never listed twice through this
                // path.
                var serviceImages =
                    _chainsToRelocate.SelectMany(x => x.Value).SelectMany(x => x.Value).SelectMany(vi => vi.NextImages)
                        .Where(child => !_chainsToRelocate.SelectMany(x => x.Value).SelectMany(x => x.Value).Contains(child))
                        .ToList();
              // The returned sequence is lazy; RegisterUsedVolumeImageIds materialises it after
              // CreateJobPlan has filled the chains.
              return
                    _chainsToRelocate.SelectMany(x => x.Value).SelectMany(x => x.Value).Select(vi => vi.Id)
                        .Concat(serviceImages.Select(vi => vi.Id));
            }
        }

        protected override Action JobActionInternal => DoJob;

        /// <summary>
        /// A relocation that failed because its target repository is unreachable may run again once
        /// the target goes online; a target no longer registered, or any other failure, can not.
        /// </summary>
        public bool CanBeRestarted(Exception exception)
        {
            // Without an exception, or once the target id has left the registry, the job is not
            // restartable.
            if (exception == null || !RepositoriesProvider.O3ERepositories.ContainsKey(Request.TargetRepositoryId))
            {
                return false;
            }

            // The message compared is the one DoJob throws when the target is missing or not Ok;
            // any other failure also counts while the target's status is not Ok.
            return exception.Message == RollupLocalization.RelocationImpossibleTargetRepoOffline
                   || RepositoriesProvider.O3ERepositories[Request.TargetRepositoryId].Status != RepositoryStatus.Ok;
        }

        #endregion Properties

        #region Methods

        protected override void InitializeJobInternal()
        {
            // TotalWork set here is only an estimate from sizes; DoJob replaces it with the
            // workers' own totals once they exist.
            Summary = SafeFormatter.Format(RollupLocalization.Culture,
                RollupLocalization.RelocatingRecoveryPointsForAgent, Request.Agent.DisplayName);

            TotalWork = EstimateTotalWork();
            Progress = 0;
        }

        /// <summary>
        /// Workers are disposed before the locks are released, and the base class runs last.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            foreach (var worker in _workers)
            {
                worker.Dispose();
            }

            UnlockVolumeImages();

            base.Dispose(disposing);
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
            Justification = "There's not so many classes as you think.")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Need to catch Exception here")]
        private void DoJob()
        {
            try
            {
                Phase = RollupLocalization.InitializingRelocateJobPhase;

                // These must exist before CreateDeletionPlan, which reaches them through the
                // Planner and RollupCalculator properties.
                _rollupCalculator = RollupFactory.CreateCalculator();
                _cellRollupExecutor = RollupFactory.CreateExecutor();
                _planner = RollupFactory.CreatePlanner();

                // A target that is unregistered or not Ok stops the job before anything is planned
                // or locked; CanBeRestarted recognises this exception's message.
                if (!(RepositoriesProvider.O3ERepositories.ContainsKey(Request.TargetRepositoryId) &&
                      RepositoriesProvider.O3ERepositories[Request.TargetRepositoryId].Status == RepositoryStatus.Ok))
                {
                    throw new InvalidOperationException(RollupLocalization.RelocationImpossibleTargetRepoOffline);
                }

                // The internal interface gives access to VolumeSnapshotRegistry, which
                // ManageRelocationRelatedMarkers uses after migration.
                _targetRepository = (IO3ERepositoryInternal)(RepositoriesProvider.O3ERepositories[Request.TargetRepositoryId]);
                // Security info is written to the target before the copy and again at the end on
                // success.
                WriteAgentsInfo(_targetRepository.Id);

                // Every volume image of the first agent id is locked for reading while planning
                // runs, so chains cannot change under CreateJobPlan. These locks end when the
                // using block closes, after LockVolumeImages has taken the narrower set that
                // outlives them.
                var agentVolumeImagesLock = RecoveryPointsProvider
                        .QueryRecoveryPoints(Request.AgentIds.FirstOrDefault())
                        .Select(x => x.Value)
                        .SelectMany(x => x.VolumeImages)
                        .Select(x => x.LockImage(VolumeImageLockPurposeFlags.BackupRead | VolumeImageLockPurposeFlags.Service))
                        .ToList();

                using (Disposable.Create(() =>
                {
                    agentVolumeImagesLock.ForEach(x => x.Dispose());
                }))
                {

                    //1. building jobPlan + marking leftover images for deletion in plan building
                    CreateJobPlan();
                    //2. Create relocation worker objects
                    CreateRelocationWorkers();

                    //3. Create deletion plan
                    _deletionPlan = CreateDeletionPlan();

                    // The estimate from InitializeJobInternal is replaced by the byte counts the
                    // workers report, so Progress updates from the workers' callback add up
                    // against this total.
                    var work = _workers.Select(x => x.CalculateTotalProgress()).Sum();
                  _logger.Debug("Total work updated to {0}. Old value {1}", Common.Implementation.Utilities.BytesFormatter.Format(work), Common.Implementation.Utilities.BytesFormatter.Format(TotalWork));
                    TotalWork = work;

                    Phase = RollupLocalization.RelocatingOldVolumeImagesPhase;

                    //4. check for recovery points from seed drive in the range
                    if (HasOutstandingSeedDrive())
                    {
                        // Thrown before any image is locked by LockVolumeImages. Leaving the using
                        // block releases the agent-wide locks, and the finally block still runs
                        // UnlockVolumeImages.
                        throw new InvalidOperationException(RecoveryPointsLocalization.RangeContainsRecoveryPointsFromSeedDriveException);
                    }

                    //5. Lock volume images that should be either relocated or deleted
                    LockVolumeImages();
                }

                //6. Register used volume images
                using (RegisterUsedVolumeImageIds())
                {
                    //pre-delete leftover images
                    DoPreJobCleanup();

                    //7. perform relocation
                    DoRelocateJob();

                    //8. Delete outdated volume images
                    DoDeleteJob();
                }
                // Reached only when relocation and deletion both finished; any exception skips
                // this second write.
                WriteAgentsInfo(_targetRepository.Id);
            }
            finally
            {
                //9. Release locked volume images
                UnlockVolumeImages();
            }
        }

        /// <summary>
        /// Removes obsolete-flagged images of this agent found in the target while planning. If
        /// there are none, the phase text is left unchanged.
        /// </summary>
        private void DoPreJobCleanup()
        {
            if (!_leftoverVolumeImages.Any())
            {
                return;
            }

            Phase = RecoveryPointsLocalization.CleaningUpFromPreviousJob;

            // Each image is marked uncommitted before it is deleted.
            _leftoverVolumeImages.Cast<IVolumeImageInternal>().ForEach(x =>
            {
                x.MarkUncommitted();
                x.Delete();
            });
        }

        /// <summary>
        /// The originals are removed only after DoRelocateJob returned normally, because a
        /// relocation failure rethrows before this is called.
        /// </summary>
        private void DoDeleteJob()
        {
            if (!_volumeImagesToDelete.Any())
            {
                return;
            }

            // The obsolete flag is set on every image of the delete list before the rollup runs.
            _volumeImagesToDelete.ForEach(x =>
            {
                x.UpdateHeader(header =>
                {
                    header.IsObsolete = true;
                    return true;
                });
            });

            Phase = RecoveryPointsLocalization.DeletingRecoveryPoints;
            // The progress callback is empty, so deletion does not advance Progress.
            CellRollupExecutor.DoCellRollup(_deletionPlan, CancellationToken, (x, y) => { });
        }

        private void DoRelocateJob()
        {
            // When every chain is empty, for example when all chains were found already migrated,
            // neither migration nor marker handling happens.
            if (!_chainsToRelocate.SelectMany(x => x.Value).SelectMany(x => x.Value).Any())
            {
                return;
            }

            // On any failure the obsolete copies in the target are removed and the exception is
            // rethrown. DoDeleteJob is never reached, so the local originals stay.
            try
            {
                PerformRelocation();
            }
            catch
            {
                //Revert all changes made by the job
                RevertChanges();
                throw;
            }

            // Runs only after every worker's Migrate returned without throwing.
            ManageRelocationRelatedMarkers();
        }

        /// <summary>
        /// RegisterOrWait can block until other holders release these ids. The phase shows the wait
        /// and is restored afterwards, and the returned disposer ends the registration when DoJob's
        /// using block closes.
        /// </summary>
        private IUsedVolumeImageIdsDisposer RegisterUsedVolumeImageIds()
        {
            var defaultPhase = Phase;
            Phase = BackgroundJobsLocalization.JobWaitingForUsedVolumeImages;

            var usedVolumeImageIdsDisposer = UsedVolumeImageIdsRegistry.RegisterOrWait(UsedVolumeImagesIds.ToArray(), CancellationToken);

            Phase = defaultPhase;
            return usedVolumeImageIdsDisposer;
        }

        /// <summary>
        /// Builds one worker per DriverVolumeId entry of _chainsToRelocate; the images of all
        /// chains of that volume go to a single worker.
        /// </summary>
        private void CreateRelocationWorkers()
        {
            foreach (var chainsGroup in _chainsToRelocate)
            {
                // Flattening drops chain boundaries, so an entry whose chains were all removed or
                // emptied is skipped and gets no worker.
                var allVolumeImages = chainsGroup.Value.SelectMany(x => x.Value).ToList();
                if (!allVolumeImages.Any())
                {
                    continue;
                }

                // Origin repository and display name come from the first image of the group, so
                // all of a group's images are taken to share them.
                var volumeRelocationProgressInfo = new VolumesRelocationProgressInfo
                {
                    AgentId = Request.Agent.Id,
                    IsNightlyJobEnabled = true,
                    LastChainMigrated = false,
                    OriginRepositoryId = allVolumeImages.First().RepositoryId,
                    Status = RelocationStatus.NoConnectionToRemoteStorage,
                    TargetRepositoryId = _targetRepository.Id,
                    AgentDisplayName = allVolumeImages.First().AgentAssociation.AgentDisplayName
                };

                // The worker receives the shared _relocatedVolumeImages list and a callback that
                // adds reported bytes to Progress.
                var worker = WorkerFactory.CreateRelocationWorker(
                    volumeRelocationProgressInfo,
                    _volumesRelocationConfiguration,
                    _targetRepository,
                    x => Progress += x,
                    allVolumeImages,
                    _relocatedVolumeImages);

                // The status is NoConnectionToRemoteStorage while the worker is being created and
                // switches to New before Initialize.
                volumeRelocationProgressInfo.Status = RelocationStatus.New;

                worker.Initialize();
                _workers.Add(worker);
            }
        }

        /// <summary>
        /// Sums sizes of local O3E images created before the upper bound. Orphaned images and the
        /// range's service images are left out, and the lower bound is not applied.
        /// </summary>
        private ulong EstimateTotalWork()
        {
            var recoveryPointsForRange = RecoveryPointsProvider.QueryRecoveryPoints(Request.AgentIds.FirstOrDefault());

            var serviceVolumeImages = recoveryPointsForRange.GetServiceVolumeImagesForRange().ToList();

            var deduplicatedO3ERecoveryPoints = (from recoveryPoint in recoveryPointsForRange
                                                 where recoveryPoint.Value.GetSummaryInfo().RepositoryType == RepositoryType.LocalO3E
                                                       && recoveryPoint.Value.UtcCreateTimestamp < Request.UpperRelocationBound
                                                 from volumeImage in recoveryPoint.Value.VolumeImages
                                                 where !volumeImage.IsOrphaned
                                                 select volumeImage)
                .Except(serviceVolumeImages)
                .ToList();

            // Only the non-service sum is returned; the service sum is just logged.
            var totalWork = deduplicatedO3ERecoveryPoints.Select(x => x.Size).Sum();
            var serviceImagesWork = serviceVolumeImages.Select(x => x.Size).Sum();

            _logger.Trace("Estimated total work {0} excluding service point(s) of size {1}", Common.Implementation.Utilities.BytesFormatter.Format(totalWork), Common.Implementation.Utilities.BytesFormatter.Format(serviceImagesWork));

            return totalWork;
        }

        /// <summary>
        ///     Builds volume image chains in such way that it is possible to zip
        ///     changes in parent volume images without really resolving all chain.
        ///     This is done to get rid of infinite cycles in chains that could be cause by
        ///     split chains.
        ///     While relocating, it is *not* possible to use split algorithm
        ///     as relocated volume images are still in the original repository
        ///     and that prevents split algorithm from building correct chains.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1505:AvoidUnmantainableCode",
            Justification = "the same")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
            Justification = "As designed")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "It resolves very complex chain relations! It has to be complex!")]
        private void CreateJobPlan()
        {
            // Writes the current chain trees of both repository kinds to the log before anything
            // is decided.
            LogChainsInRepositories();

            var recoveryPoints = RecoveryPointsProvider.QueryRecoveryPoints(Request.AgentIds.FirstOrDefault());
            // Candidates are non-obsolete images from local O3E points older than the upper bound,
            // ordered by ascending epoch. The lower bound plays no part here.
            var volumeImagesToRelocate = recoveryPoints.Select(x => x.Value)
                .Where(x => x.GetSummaryInfo().RepositoryType == RepositoryType.LocalO3E
                            && x.UtcCreateTimestamp < Request.UpperRelocationBound)
                .SelectMany(x => x.VolumeImages)
                .Where(x => x.Header.IsObsolete == false)
                .OrderBy(x => x.EpochNumber)
                .ToList();

            // Each orphaned candidate removes its whole image chain from the candidates, not just
            // itself.
            var orphanedImages =
                volumeImagesToRelocate.Where(x => x.IsOrphaned).SelectMany(x => x.GetImageChain()).Distinct();

            volumeImagesToRelocate = volumeImagesToRelocate.Except(orphanedImages).ToList();

            // Images of the first agent already in the target. Those still flagged obsolete become
            // leftovers and are excluded from this list.
            _relocatedVolumeImages = RecoveryPointsProvider
                .QueryRecoveryPoints(_targetRepository)
                .Values
                .Where(x => x.AgentId == Request.AgentIds.FirstOrDefault())
                .SelectMany(x => x.VolumeImages)
                .ToList();

            //calculate volume images that will be position on the service space and therefore will be deleted.
            _leftoverVolumeImages = _relocatedVolumeImages.Where(x => x.Header.IsObsolete == true).ToList();

            // remove them
            _relocatedVolumeImages = _relocatedVolumeImages.Except(_leftoverVolumeImages).ToList();

            // Obsolete local images under the upper bound are not copied but are added to the
            // delete list at the end.
            var volumeImagesToDeleteInO3ERepo = recoveryPoints.Select(x => x.Value)
                .Where(x => x.GetSummaryInfo().RepositoryType == RepositoryType.LocalO3E &&
                            x.UtcCreateTimestamp < Request.UpperRelocationBound)
                .SelectMany(x => x.VolumeImages)
                .Where(x => x.Header.IsObsolete == true)
                .ToList();

            // Candidates whose parent is neither a candidate nor already in the target; the loop
            // below pulls in their ancestry.
            var childImagesThatAreNotRelocated =
                (from volumeImage in volumeImagesToRelocate
                 where !volumeImage.IsBaseImage
                       && !volumeImagesToRelocate.Contains(volumeImage.PreviousImage)
                       && !_relocatedVolumeImages.Contains(volumeImage.PreviousImage)
                 select volumeImage).ToList();

            _logger.Info("Current volume images to relocate count is {0}", volumeImagesToRelocate.Count);

            //grow chains
            foreach (var childImage in childImagesThatAreNotRelocated)
            {
                _logger.Info("Processing image of volume {0} with epoch {1}, time created {2}, type {3}", childImage.VolumeDisplayName, childImage.EpochNumber, childImage.UtcCreatedTimestamp, childImage.Status);

                var last = childImage;
                var seenImages = new List<IVolumeImage>();

                // Follows PreviousImage back to a base image so that an image whose parent is
                // neither planned for relocation nor already relocated gets its whole ancestry
                // copied with it. A cyclic chain never reaches a base image, so reaching an image
                // already seen is reported as a CyclicChainFound error; running out of memory is
                // reported the same way after the chain seen so far is logged.
                do
                {
                    last = last.PreviousImage;
                    if (last == null)
                    {
                        break;
                    }

                    if (seenImages.Contains(last))
                    {
                        _logger.Info("Cycle found while creating relocation plan at image of volume {0} with epoch {1}.", last.VolumeDisplayName, last.EpochNumber);
                        throw new InvalidOperationException(RecoveryPointsLocalization.CyclicChainFound);
                    }

                    try
                    {
                        seenImages.Add(last);
                    }
                    catch (OutOfMemoryException e)
                    {
                        _logger.ErrorException(e, "Caught out of memory while creating relocation plan. This means that chain is corrupted.");
                        _logger.Info("Corrupted chain log follows.");
                        foreach (var image in seenImages)
                        {
                            _logger.Info("Image of volume {0} with epoch {1}, time created {2}, type {3}", image.VolumeDisplayName, image.EpochNumber, image.UtcCreatedTimestamp, image.Status);
                        }
                        throw new InvalidOperationException(RecoveryPointsLocalization.CyclicChainFound);
                    }
                } while (!last.IsBaseImage);

                //add parent images of the same chain up to the base image
                volumeImagesToRelocate.AddRange(seenImages);
            }

            //exclude images that have already been migrated in previous cycles
            var addTheseAsBase = volumeImagesToRelocate.Where(x => _relocatedVolumeImages.Contains(x)).ToList();
            // Candidates already present in the target are expected to be base images; any other
            // kind is only warned about.
            if (addTheseAsBase.Any(x=>!x.IsBaseImage))
            {
                _logger.Warn("Some of duplicated images is not base. This usually indicates failed relocation or logic error.");
            }
            // Unpinned duplicates are dropped from copying, yet they are still added to the delete
            // list at the end. For example, an unpinned base image already in the target is
            // deleted locally without being copied again.
            volumeImagesToRelocate = volumeImagesToRelocate.Except(addTheseAsBase.Where(x => !x.Header.IsPinned)).ToList();

            //this block builds chains of volume images in such way that it is possible to copy changes (vol+map files) of parent chain
            //without parent chain at all.
            var baseImages = volumeImagesToRelocate.Where(x => x.IsBaseImage).ToList();
            // Non-base images whose parent is not a candidate start their own chain, next to the
            // base images.
            var missingParentImages =
                volumeImagesToRelocate.Where(x => !x.IsBaseImage && !volumeImagesToRelocate.Contains(x.PreviousImage))
                    .ToList();
            // Orphaned images cannot start a chain.
            var missingChildImages = missingParentImages.Where(x => !x.IsOrphaned).ToList();

            // Roots are grouped by DriverVolumeId, which becomes the outer key of
            // _chainsToRelocate.
            var chains = baseImages.Concat(missingChildImages).GroupBy(x => x.DriverVolumeId);

            foreach (var chain in chains)
            {
                // GroupBy yields each key once, so this Add sees distinct keys.
                _chainsToRelocate.Add(chain.Key, new Dictionary<IVolumeImage, VolumeImagesChainCollection>());

                foreach (var child in chain)
                {
                   // Fills the entry keyed by this root with the images reachable from it and
                   // records service images on the way.
                   BuildVolumeImagesChain(_chainsToRelocate[chain.Key], null, child, volumeImagesToRelocate, _relocatedVolumeImages);

                     var lastImageInChain = _chainsToRelocate[chain.Key][child].LastOrDefault();

                    // The chain counts as fully migrated when its last image has children and all
                    // of them are already in the target. None of those children may be orphaned,
                    // and the root must be a base image, have no parent, or have its parent in the
                    // target.
                    if (lastImageInChain != null &&
                        lastImageInChain.NextImages.Any() &&
                        lastImageInChain.NextImages.All(x => _relocatedVolumeImages.Contains(x)) &&
                        _relocatedVolumeImages
                        .Where(x => lastImageInChain.NextImages.Contains(x))
                        .All(x => !x.IsOrphaned) &&
                        (child.IsBaseImage || child.PreviousImage == null || _relocatedVolumeImages.Contains(child.PreviousImage)))
                    //this condition means that CHAIN IS COMPLETELY MIGRATED and it IS CORRECT AND VALID CHAIN IN TERMS OF POTETIONAL LACK OF CHAIN STEP BACK IN O3E
                    {
                        // Such a chain needs no copy; its last image's children also stop being
                        // service images.
                        _chainsToRelocate[chain.Key].Remove(child);
                        lastImageInChain.NextImages.ForEach(x => _serviceVolumeImages.Remove(x));
                    }
                }
            }

            // Deletes the remaining candidates, the already-relocated candidates and the obsolete
            // local images, except service images, each once.
            _volumeImagesToDelete = volumeImagesToRelocate.Concat(addTheseAsBase)
                .Concat(volumeImagesToDeleteInO3ERepo)
                .Where(x => !_serviceVolumeImages.Contains(x))
                .Distinct()
                .ToList();

            LogChainsToRelocate();
        }

        /// <summary>
        /// Workers run one after another; the first one that throws stops the rest and leads to
        /// RevertChanges.
        /// </summary>
        private void PerformRelocation()
        {
            foreach (var worker in _workers)
            {
                worker.Migrate(CancellationToken);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Need to catch Exception here")]
        private void RevertChanges()
        {
            // An unreachable target is left as it is.
            if (_targetRepository.Status != RepositoryStatus.Ok)
            {
                return;
            }

            try
            {
                // Deletes this agent's obsolete-flagged images in the target from the highest
                // epoch down, so children go before their parents.
                var leftoverVolumeImages =
                    RecoveryPointsProvider.QueryRecoveryPoints(_targetRepository)
                        .Values
                        .Where(x => x.AgentId == Request.AgentIds.FirstOrDefault())
                        .SelectMany(x => x.VolumeImages)
                        .Where(x => x.Header.IsObsolete)
                        .Cast<IVolumeImageInternal>()
                        .OrderByDescending(x => x.EpochNumber)
                        .ToList();

                leftoverVolumeImages.ForEach(x =>
                {
                    x.MarkUncommitted();
                    x.Delete();
                });
            }
            catch (Exception e)
            {
                // Cleanup errors are only logged so that DoRelocateJob rethrows the original
                // migration failure.
                _logger.ErrorException(e, "Failed to cleanup data from failed job.");
            }
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "I need all this classes.")]
        private void ManageRelocationRelatedMarkers()
        {
            // The in-progress marker is removed only after migration succeeded, since this method
            // is not reached on failure.
            _targetRepository.VolumeSnapshotRegistry.DeleteAgentRelocationInProgressMarkerFile(Request.AgentIds.FirstOrDefault());

            //Pin all service volume images
            _serviceVolumeImages.ForEach(x =>
            {
                // Service images stay in the origin pinned and visible so the chains that depend
                // on them remain usable.
                x.UpdateHeader(header =>
                {
                    header.IsPinned = true;
                    header.IsHidden = false;
                });
            });

            // Re-read after migration so newly copied images are included.
            _relocatedVolumeImages = RecoveryPointsProvider
                .QueryRecoveryPoints(_targetRepository)
                .Values
                .Where(x => x.AgentId == Request.AgentIds.FirstOrDefault())
                .SelectMany(x => x.VolumeImages)
                .ToList();

            //Unpin relocated images whose children are all relocated or that have no children left in the origin repository
            var relocatedVolumeImagesThatWasUnpinned = _relocatedVolumeImages.Where(x => x.Header.IsPinned || x.Header.IsHidden).ToList();
            // An image is unpinned and unhidden when it has children and all of them are in a
            // RemoteO3E repository, or when it has no children and its agent, volume and epoch no
            // longer match any image in the agent's own repository.
            relocatedVolumeImagesThatWasUnpinned.ForEach(x =>
            {
                if (x.NextImages.Any()
                    && x.NextImages.All(y => y.RepositoryInfo.RepositoryType == RepositoryType.RemoteO3E)
                    || !x.NextImages.Any()
                    && RecoveryPointsProvider.FindVolumeImage(x.AgentId, x.DriverVolumeId, x.EpochNumber, Request.Agent.Repository.Id) == null)
                {
                    x.UpdateHeader(header =>
                    {
                        header.IsPinned = false;
                        header.IsHidden = false;
                    });
                }

            });

            //Pin and hide relocated volume images that are service images
            var escapedVolumeImages = _relocatedVolumeImages.Where(x => _serviceVolumeImages.Any(x.Equals));
            // Runs after the unpin step, so relocated images equal to a service image end up
            // pinned and hidden regardless of it.
            escapedVolumeImages.ForEach(x =>
            {
                x.UpdateHeader(header =>
                {
                    header.IsPinned = true;
                    header.IsHidden = true;
                });
            });

            // Copies still flagged obsolete are committed and cleared. This is why RevertChanges
            // and DoPreJobCleanup treat obsolete images in the target as unfinished copies.
            _relocatedVolumeImages.Where(x => x.Header.IsObsolete == true).Cast<IVolumeImageInternal>().ForEach(x =>
            {
                x.MarkCommitted();
                x.UpdateHeader(header =>
                {
                    header.IsObsolete = false;
                    return true;
                });
            });
        }

        private bool HasOutstandingSeedDrive()
        {
            // Only seed-drive points within the request's bounds and stored in the agent's own
            // repository count.
            var seedDriveRecoveryPoints = RollupHelper.GetSeedDriveRecoveryPoints(Request.Agent.Id, Request.LowerRelocationBound, Request.UpperRelocationBound).Where(x => x.RepositoryId == Request.Agent.Repository.Id);
            return seedDriveRecoveryPoints.Any();

        }

        private void LogChainsToRelocate()
        {
            //Log the extremely useful information, that might come handy in the future
            foreach (var chainsOfVolume in _chainsToRelocate)
            {
                // The text of all chains of one volume is accumulated and then logged in one
                // message.
                var chainsOfVolumeStr = string.Empty;
                foreach (var chain in chainsOfVolume.Value)
                {
                    chainsOfVolumeStr +=
                        string.Format(CultureInfo.InvariantCulture, "    Chain root: Image of volume {0} with epoch {1}, time created {2}, type {3}", chain.Key.VolumeDisplayName, chain.Key.EpochNumber, chain.Key.UtcCreatedTimestamp, chain.Key.Status);
                    chainsOfVolumeStr += Environment.NewLine;
                    foreach (var volumeImageInChain in chain.Value)
                    {
                        chainsOfVolumeStr += string.Format(CultureInfo.InvariantCulture, "        Chain child: Image of volume {0} with epoch {1}, time created {2}, type {3}", volumeImageInChain.VolumeDisplayName, volumeImageInChain.EpochNumber, volumeImageInChain.UtcCreatedTimestamp, volumeImageInChain.Status);
                        chainsOfVolumeStr += Environment.NewLine;
                    }
                }
                // The placeholders are out of order: {1} is the volume id, {0} a line break and
                // {2} the accumulated chain text.
                _logger.Info("For volume with id: {1} will relocate following chains: {0}{2}", Environment.NewLine, chainsOfVolume.Key, chainsOfVolumeStr);
            }
        }

        /// <summary>
        /// Walks forward from child through NextImages while each image can still be found by
        /// ReallyUniqueId. With a null parent the child becomes a new root key, whose collection
        /// also holds the root itself. Images already relocated are walked but not added. The first
        /// image outside availableImages is recorded as a service image and ends the walk. For
        /// example, A→B→{C,D} with C and D both found gives root A with [A, B], then C and D each
        /// become their own roots.
        /// </summary>
        private void BuildVolumeImagesChain(
            Dictionary<IVolumeImage, VolumeImagesChainCollection> allChains,
            IVolumeImage parent,
            IVolumeImage child,
            IList<IVolumeImage> availableImages,
            IList<IVolumeImage> relocatedImages)
        {
            while (RecoveryPointsProvider.FindVolumeImageByReallyUniqueId(child.ReallyUniqueId) != null)
            {
                IVolumeImage chainRoot;
                if (parent == null)
                {
                    // Dictionary.Add throws if this image is already a root key.
                    allChains.Add(child, new VolumeImagesChainCollection());
                    chainRoot = child;
                }
                else
                {
                    chainRoot = parent;
                }

                // Images already in the target are walked through but not copied again.
                if (!relocatedImages.Contains(child))
                    allChains[chainRoot].Add(child);

                if (!availableImages.Contains(child))
                {
                    _serviceVolumeImages.Add(child);
                    break;
                }

                if (child.NextImages.Count() == 1)
                {
                    parent = chainRoot;
                    child = child.NextImages.Single();
                }
                else if (child.NextImages.Count() > 1)
                {
                    // Only children that can still be found decide whether the walk continues,
                    // splits or stops.
                    var subChildsThatAreBallInCh = child.NextImages.Where(x => RecoveryPointsProvider.FindVolumeImageByReallyUniqueId(x.ReallyUniqueId) != null).ToList();
                    if (subChildsThatAreBallInCh.Count == 1)
                    {
                        parent = chainRoot;
                        child = subChildsThatAreBallInCh.Single();
                    }
                    else if (subChildsThatAreBallInCh.Count > 1)
                    {
                        foreach (var volumeImage in subChildsThatAreBallInCh)
                        {
                            // Each found sibling starts its own root through a recursive call, and
                            // this walk ends.
                            BuildVolumeImagesChain(allChains, null, volumeImage, availableImages, relocatedImages);
                        }
                        break;
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    break;
                }
            }
        }

        private CellRollupPlan CreateDeletionPlan()
        {
            // Each id is converted with the agent and repository ids before the planner receives
            // it.
            var convertedVolImages = _volumeImagesToDelete
                .Select(x => VolumeImageIdGenerator.ConvertTo60XFormat(x.Id, x.AgentId, x.RepositoryId));
            var deletionPlan = Planner.CreatePlan(Request.Agent.GetInfoSummary(), _cellToDelete,
                RollupOperation.Delete, convertedVolImages);

            // The displayed byte total comes from the calculator for the whole cell, not from the
            // images in the plan.
            deletionPlan.TotalBytesToShow = RollupCalculator.GetTotalBytesToShow(_cellToDelete, Request.Agent.Id);

            return deletionPlan;
        }

        /// <summary>
        ///     Locks the volume images that will be deleted and the volume images
        ///     that will be relocated.
        /// </summary>
        private void LockVolumeImages()
        {
            // locks should not presented since job is running in parallel
            if (_volumeImageLocks.Any())
            {
                // Stale locks are released before new ones are taken, so every lock in the list
                // comes from this call.
                _logger.Warn("Volume image locks collection contains elements. This is an issue as for it should be empty.");
                _volumeImageLocks.ForEach(x => x.Dispose());
                _volumeImageLocks.Clear();
            }

            // Delete-list images are locked first; an image also in a chain is locked a second
            // time below, and each lock is released separately.
            _volumeImagesToDelete.ForEach(x => _volumeImageLocks.Add(
                        x.LockImage(VolumeImageLockPurposeFlags.BackupRead | VolumeImageLockPurposeFlags.Service)));

            //Preserve images that will be relocated
            var chainsImages = _chainsToRelocate.SelectMany(x => x.Value).SelectMany(x => x.Value);

            chainsImages.ForEach(x => _volumeImageLocks.Add(
                x.LockImage(VolumeImageLockPurposeFlags.BackupRead | VolumeImageLockPurposeFlags.Service)));

            // An event is raised after locking and again after unlocking.
            EventGenerator.GenerateEvent<VolumeImagesLockedEvent, VolumeImagesActionDetailsInfo>(new VolumeImagesActionDetailsInfo());
        }

        private void UnlockVolumeImages()
        {
            // A second call finds the list empty and only raises the unlocked event again.
            _volumeImageLocks.ForEach(x => x.Dispose());
            _volumeImageLocks.Clear();

            EventGenerator.GenerateEvent<VolumeImagesUnlockedEvent, VolumeImagesActionDetailsInfo>(new VolumeImagesActionDetailsInfo());
        }

        private void LogChainsInRepositories()
        {
            // The same query for the first agent id is filtered twice, first to local O3E points
            // and then to remote O3E points, and each base image's tree is logged.
            var recoveryPointsO3E = RecoveryPointsProvider.QueryRecoveryPoints(Request.AgentIds.FirstOrDefault());

            var allVolumeImagesO3E = recoveryPointsO3E.Select(x => x.Value)
                .Where(x => x.GetSummaryInfo().RepositoryType == RepositoryType.LocalO3E)
                .SelectMany(x => x.VolumeImages).ToList();

            var baseImages = allVolumeImagesO3E.Where(x => x.IsBaseImage);
            var logString = new StringBuilder();
            foreach (var image in baseImages)
            {
                LogChain(null, image, 0, logString);
            }

            _logger.Info("Chains in DVM repository.");
            _logger.Info(logString.ToString());

            var recoveryPointsO3ERepo = RecoveryPointsProvider.QueryRecoveryPoints(Request.AgentIds.FirstOrDefault());

            var allVolumeImagesO3ERepository = recoveryPointsO3ERepo.Select(x => x.Value)
               .Where(x => x.GetSummaryInfo().RepositoryType == RepositoryType.RemoteO3E)
               .SelectMany(x => x.VolumeImages).ToList();

            var baseImagesO3E = allVolumeImagesO3ERepository.Where(x => x.IsBaseImage);
            logString = new StringBuilder();
            foreach (var image in baseImagesO3E)
            {
                LogChain(null, image, 0, logString);
            }

            _logger.Info("Chains in O3E repository.");
            _logger.Info(logString.ToString());
        }

        private void WriteAgentsInfo(Guid repoId)
        {
            // Stores the core's security info in the given repository.
            this.O3ERepositoryService.WriteCoreSecurityInfo(repoId);
        }

        /// <summary>
        /// Appends the image tree below child with four spaces per level. A single child keeps the
        /// level, except directly under the root, where it moves one deeper. Each branch of a split
        /// moves one deeper. For example, A→B→C logs A at level 0 and both B and C at level 1.
        /// </summary>
        private static void LogChain(IVolumeImage parent, IVolumeImage child, int level, StringBuilder logString)
        {
            // {5} starts each entry on a new line and {3} is the indentation built from level.
            logString.AppendFormat(CultureInfo.InvariantCulture, "{5}{3}Image of volume {0} with epoch {1}, time created {2}, type {4}", child.VolumeDisplayName, child.EpochNumber, child.UtcCreatedTimestamp, string.Join(string.Empty, Enumerable.Repeat("    ", level)), child.Status, Environment.NewLine);

            if (child.NextImages.Count() == 1)
            {
                LogChain(child, child.NextImages.Single(), parent == null ? level + 1 : level, logString);
            }
            else if (child.NextImages.Count() > 1)
            {
                foreach (var volumeImage in child.NextImages)
                {
                    LogChain(child, volumeImage, level + 1, logString);
                }
            }
            else
            {
                // Each leaf is followed by a "Chain end." line.
                logString.AppendFormat(CultureInfo.InvariantCulture, "{0}Chain end.{0}", Environment.NewLine);
            }
        }

        #endregion Methods
    }
}
