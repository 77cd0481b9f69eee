/*
 * Merges a rollup plan's volume image chains, deletes the images they replace and records each
 * change in a transaction object persisted as agent metadata. DoCellRollup drives a fixed
 * sequence: it registers the plan's images with the volatile registry, locks the chains, merges
 * each multi-image chain and queues its sources for deletion, then runs EndTransaction.
 * EndTransaction snapshots file-version dependencies, relinks neighbours to the merged images,
 * commits them, unlocks and deletes obsolete images and adds merged images to recovery point
 * storage. Per-call state lives in instance fields that are reset at the start and end of each
 * run, so one instance must not run two rollups at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Core.Contracts;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Implementation.GlobalSync;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints.Checks;
using Replay.Core.Implementation.Repositories;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Rollup
{
    /// <summary>
    /// Object of this class is responsible for performing cell rollup operation. It encapsulates the process of merging corresponding
    /// volume images chains and deleting obsolete volume images
    /// </summary>
    public class CellRollupExecutor: ICellRollupExecutor
    {
        /// <summary>
        /// Shared by all instances; the static Resolve* helpers need it because they cannot reach
        /// instance members.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly IRecoveryPointsStorage _recoveryPointsStorage;
        private readonly IVolumeImagesMerger _volumeImagesMerger;
        /// <summary>
        /// Every image queued for deletion during this run, filled by DeleteInTransaction and
        /// consumed by UnlockAndDeleteObsoleteVolumeImages; cleared only in BeginTransaction.
        /// </summary>
        private readonly List<IVolumeImageInternal> _obsoleteVolumeImages = new List<IVolumeImageInternal>();
        /// <summary>
        /// Lock handles taken for this run, found later by matching LockedImage.Id ordinally
        /// against an image Id.
        /// </summary>
        private readonly ICollection<IVolumeImageLock> _volumeImageLocks;
        private readonly IVolumeImageChecker _volumeImageChecker;
        private readonly IRollupService _rollupService;
        private readonly IVolatileVolumeImagesRegistryService _volatileVolumeImagesRegistryService;
        private readonly IRollupLogger _rollupLogger;
        private readonly IRepositoriesProvider _repositoriesProvider;
        private readonly IVolumeImageDeleterFactory _volumeImageDeleterFactory;
        /// <summary>
        /// Scales raw merge and delete work units into the plan's displayed byte total; set to zero
        /// once all work is reported.
        /// </summary>
        private double _progressRatio;
        private ulong _totalBytesToShow;
        private Action<ulong, string> _progressCallback;
        /// <summary>
        /// Running progress total, updated through Interlocked because merger and deleter callbacks
        /// add to it.
        /// </summary>
        private long _workDone;
        private CellRollupPlan _plan;
        /// <summary>
        /// Non-null only between BeginTransaction and the end of EndTransaction or a failure.
        /// </summary>
        private CellRollupTransaction _transaction;
        /// <summary>
        /// Each merged image paired with the neighbours of its source chain; the pairs are relinked
        /// and committed in EndTransaction.
        /// </summary>
        private readonly List<MergedVolumeImage> _mergedVolumeImages = new List<MergedVolumeImage>();
        /// <summary>
        /// Reads the rollup configuration on every access, so a changed setting takes effect within
        /// a running rollup; a null configuration counts as false.
        /// </summary>
        private bool IsDumpVolumeImages => _rollupService.ReadConfiguration()?.DumpVolumeImages == true;


        /// <summary>
        /// Creates rollup executor object with the given <see cref="IRecoveryPointsStorage"/> object to perform rollup operation
        /// </summary>
        public CellRollupExecutor(IRecoveryPointsStorage recoveryPointsStorage, IVolumeImagesMerger volumeImagesMerger,
            IVolumeImageChecker volumeImageChecker, IRollupService rollupService, IVolatileVolumeImagesRegistryService volatileVolumeImagesRegistryService,
            IRollupLogger rollupLogger, IRepositoriesProvider repositoriesProvider, IVolumeImageDeleterFactory volumeImageDeleterFactory)
        {
            // Only stores the dependencies; no work starts until DoCellRollup is called.
            _recoveryPointsStorage = recoveryPointsStorage;
            _rollupService = rollupService;
            _volumeImageChecker = volumeImageChecker;
            _volumeImagesMerger = volumeImagesMerger;
            _volatileVolumeImagesRegistryService = volatileVolumeImagesRegistryService;
            // Always begins empty; filled by LockVolumeImages and emptied again by the unlock
            // methods and the finally block.
            _volumeImageLocks = new LockFreeConcurrentCollection<IVolumeImageLock>();
            _rollupLogger = rollupLogger;
            _repositoriesProvider = repositoriesProvider;
            _volumeImageDeleterFactory = volumeImageDeleterFactory;
        }

        /// <summary>
        /// Performs cell rollup operation. This function merges all source volume image chains of the given plan.
        /// All merged volume images are included to recovery points collection. All Recovery points between chains except points associated with
        /// oldest volume image in chain are removed.
        /// </summary>
        public void DoCellRollup(CellRollupPlan plan, CancellationToken cancellationToken, Action<ulong, string> progressCallback)
        {
            // Assigned before the null check, so the plan-based properties below see the new plan;
            // a null plan still throws before any of them is used.
            _plan = plan;

            if (plan == null)
            {
                throw new ArgumentNullException(nameof(plan));
            }

            // A plan with neither chains to merge nor chains to delete returns after a warning,
            // without a transaction, locks or a progress report.
            if (!IsAnyChainToExecute)
            {
                _logger.Warn($"There are no available chains to rollup for '{_plan.AgentInfoSummary.DisplayName}'.");
                return;
            }

            _progressRatio = plan.TotalBytesProgressRatio;
            _totalBytesToShow = plan.TotalBytesToShow;
            _progressCallback = progressCallback;

            // if exception is thrown then it is handled by caller
            try
            {
                // Clears the merged and obsolete lists left over from any earlier run on this
                // instance.
                BeginTransaction();

                LogRollupStarted();

                DumpVolumeImagesInPlan();

                // Disposing the registration at the end of the using block unregisters the images
                // on both the success and failure paths.
                using (RegisterUsedVolumeImages())
                {
                    // Single-image merge chains are not locked, since MergeChains skips them and
                    // nothing happens to those images.
                    LockVolumeImageChains(ChainsToMerge.Where(x => x.Count > 1));
                    LockVolumeImageChains(ChainsToDelete);

                    // Merging only queues deletions; no source image is removed until
                    // EndTransaction runs.
                    MergeChains(ChainsToMerge, cancellationToken);

                    // Whole delete chains are queued after the merges, so their version numbers
                    // follow those of the merged chains' sources.
                    DeleteInTransaction(ChainsToDelete);

                    EndTransaction();

                    // Runs only when EndTransaction returns normally, so the caller sees full
                    // progress only on success.
                    ReportAllWorkDone();
                }
            }
            catch (Exception ex)
            {
                // Drops the in-memory transaction only; metadata already written and images
                // already merged are not rolled back by this method.
                CancelTransaction();

                // Releases every remaining lock without error logging, so the finally block that
                // follows finds none left.
                UnlockVolumeImages(false);

                LogRollupFailed(ex, plan);

                throw;
            }
            finally
            {
                // On success, any lock still held here was not released by EndTransaction, for
                // example when it returned early on an empty transaction, and each one is disposed
                // and logged as an error.
                UnlockVolumeImages(true);

                // Reset so a later run on this instance starts counting from zero.
                _workDone = 0;

                _progressCallback = null;
                _plan = null;
                _volumeImageLocks.Clear();
            }
        }

        /// <summary>
        /// Builds a new list from the plan each time it is read, so callers may enumerate it more
        /// than once.
        /// </summary>
        private IList<VolumeImagesChainCollection> ChainsToMerge => _plan.ChainsToMerge.ToList();

        private IEnumerable<VolumeImagesChainCollection> ChainsToDelete => _plan.ChainsToDelete.ToList();
        /// <summary>
        /// The null check matters only for this property; other plan-based members assume _plan is
        /// set.
        /// </summary>
        private bool IsAnyChainToExecute => _plan != null && (ChainsToMerge.Any() || ChainsToDelete.Any());
        private bool IsInReplicationContext => RollupOperation.ReplicationRollup == _plan.Operation;
        private bool IsAdHocDelete => _plan.Operation == RollupOperation.AdHocDelete || _plan.Operation == RollupOperation.AdHocDeleteThroughMerge;
        /// <summary>
        /// Replication runs always log as "Remote delete"; other operations use the operation's
        /// localized name.
        /// </summary>
        private string OperationNameForLog => IsInReplicationContext ? "Remote delete" : _plan.Operation.ToLocalizedString();
        private Guid AgentId => _plan.AgentInfoSummary.Id;
        /// <summary>
        /// Uses the repository of the plan's first image; a plan with no images makes First throw.
        /// </summary>
        private IRepository AgentRepository => _repositoriesProvider.AllRepositories[_plan.AllVolumeImages.First().RepositoryId];
        /// <summary>
        /// Only the images, without relatives, in the order they were merged.
        /// </summary>
        private IEnumerable<IVolumeImageInternal> MergedVolumeImages => _mergedVolumeImages.Select(mi => mi.Image);

        private void MergeChains(IList<VolumeImagesChainCollection> chainsToMerge, CancellationToken cancellationToken)
        {
            // An empty merge list only logs; delete chains are still handled by the caller.
            if (!chainsToMerge.Any())
            {
                LogNothingToMerge();
                return;
            }

            LogBeginMergeChains();

            foreach (var sourceChain in chainsToMerge)
            {
                if (sourceChain.Count <= 1)
                {
                    continue; // merging image with nothing produces a full violation exception while marking deleted image chain as committed
                }

                // The merger reports progress through ReportProgress, so merge work raises the
                // shared counter scaled by _progressRatio.
                var mergedVolumeImage = MergeVolumeImagesChain(sourceChain, cancellationToken);
                if (mergedVolumeImage == null)
                {
                    // Merged volume image can be null when there are orphaned volume image chains.
                    // We do not need to perform rollup for these chains
                    _logger.Debug(
                        $"{OperationNameForLog} for agent '{_plan.AgentInfoSummary.NameForLog}' merged volume image is null. The most likely it is an orphaned image chain. Skip this chain.");
                    continue;
                }

                if (!IsInReplicationContext)
                {
                    // This branch runs only outside replication, so here the flag equals
                    // IsAdHocDelete.
                    bool isAdhoc = IsInReplicationContext || IsAdHocDelete;
                    // Written into the merged image's header before it is committed, tagging it
                    // with the cell bounds.
                    SetMergedVolumeImageGranularityCell(mergedVolumeImage, _plan.Cell, isAdhoc);
                }

                // Must run before the source chain is queued for deletion, because the relatives
                // are read from the source images' links.
                CommitInTransaction(mergedVolumeImage, sourceChain);

                LogBeginDeletingObsoleteVolumeImagesFromChain(mergedVolumeImage);
                DeleteInTransaction(sourceChain);
                LogEndDeletingObsoleteVolumeImagesFromChain(mergedVolumeImage);

                // Writes the merged image's index with the suffix "new" when dumping is on, to
                // pair with the "old" dump of the chain's first image.
                Dump(mergedVolumeImage, "new");
            }
        }

        private IDisposable RegisterUsedVolumeImages()
        {
            // It's suffice to register all volume images except merged-volume-images-to-be, because this function is called before merge-and-delete-operation.
            // We are using union of volume images here because one of the images can present in several collections of source volume images
            var chainsToMerge = _plan.ChainsToMerge.ToArray();
            // Materialized into arrays so the union below enumerates the plan only once per
            // collection.
            var chainsToDelete = _plan.ChainsToDelete.ToArray();
            var allVolumeImages = _plan.AllVolumeImages.ToList();
            // Union removes duplicates by equality, so an image listed in several chains is
            // registered once.
            return _volatileVolumeImagesRegistryService.Register(
                allVolumeImages.Union(
                    chainsToMerge.Where(x => x.Count > 1).SelectMany(x => x))
                    .Union(
                        chainsToDelete.SelectMany(x => x))
                );
        }

        private IVolumeImageInternal MergeVolumeImagesChain(VolumeImagesChainCollection volumeImageChain, CancellationToken cancellationToken)
        {
            // Stays null if the merger returns null, which the caller treats as an orphaned chain.
            IVolumeImageInternal mergedVolumeImage = null;

            try
            {
                // Each merger callback adds its workDone, scaled by the ratio and truncated; for
                // example, ratio 0.3 and workDone 7 add 2 to the counter.
                mergedVolumeImage = (IVolumeImageInternal)_volumeImagesMerger.MergeVolumeImages(volumeImageChain, cancellationToken, (workDone, workToDo, phase) => ReportProgress((ulong)(_progressRatio * workDone), phase));
            }
            catch (Exception ex)
            {
                // Replication plans have no cell to report, so the message says "during
                // replication" instead.
                var cell = IsInReplicationContext ? null : _plan.Cell;
                string cellData = cell != null ? FormattableString.Invariant($"granularity cell from {cell.UpperBound} to {cell.LowerBound})") : "during replication";
                _logger.ErrorException($"{OperationNameForLog} for agent '{_plan.AgentInfoSummary.NameForLog}': Error occurred while adding merged volume image to recovery points collection {cellData}", ex);

                // Rethrown unchanged after logging, so DoCellRollup's catch runs the failure path.
                throw;
            }

            return mergedVolumeImage;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This rule is really annoying")]
        private void ResolveDependencies(IVolumeImageInternal mergedVolumeImage = null)
        {
            try
            {
                _logger.Debug($"{OperationNameForLog} for agent '{_plan.AgentInfoSummary.NameForLog}': resolving previous volume image dependencies for image '{mergedVolumeImage.NameForLog}'");

                // Done before the next-image direction; each direction updates one side of the
                // links.
                ResolvePreviousImageDependencies(mergedVolumeImage);

                _logger.Debug($"{OperationNameForLog} for agent '{_plan.AgentInfoSummary.NameForLog}': previous volume image dependencies for image '{mergedVolumeImage.DisplayName}' were successfully resolved");
                _logger.Debug($"{OperationNameForLog} for agent '{_plan.AgentInfoSummary.NameForLog}': resolving next volume image dependencies for image '{mergedVolumeImage.NameForLog}''");

                ResolveNextImagesDependencies(mergedVolumeImage);

                _logger.Debug($"{OperationNameForLog} for agent '{_plan.AgentInfoSummary.NameForLog}': next volume image dependencies for image '{mergedVolumeImage.NameForLog}' were successfully resolved");
            }
            catch (Exception ex)
            {
                var cell = IsInReplicationContext ? null : _plan.Cell;
                string cellData = cell != null ? FormattableString.Invariant($"granularity cell from {cell.UpperBound} to {cell.LowerBound}") : "during replication";
                _logger.ErrorException($"{OperationNameForLog} for agent '{_plan.AgentInfoSummary.NameForLog}': Error occurred while resolving dependencies for merged volume image {mergedVolumeImage.NameForLog} to recovery points collection ({cellData})", ex);

                try
                {
                    // Uses a new token that is never cancelled, so the cleanup delete cannot be
                    // stopped by cancellation of the rollup.
                    mergedVolumeImage.Delete(new CancellationToken(), false);
                }
                catch (Exception removeEx)
                {
                    // A failed cleanup is only logged, so the original resolve exception is the
                    // one rethrown.
                    _logger.ErrorException($"Failed to delete volume image {mergedVolumeImage.DisplayName} with id {mergedVolumeImage.Id}", removeEx);
                }

                throw;
            }
        }

        /// <summary>
        /// Runs after the transaction record is cleared, so a failure here throws out of
        /// DoCellRollup without reverting the commit.
        /// </summary>
        private void VerifyMergedVolumeImages()
        {
            foreach (var volumeImage in MergedVolumeImages)
            {
                VerifyVolumeImage(volumeImage);
            }
        }

        private void VerifyVolumeImage(IVolumeImage volumeImage)
        {
            var configuration = _rollupService.ReadConfiguration();
            // Verification runs only when the configuration exists and enables it; otherwise the
            // merged images are accepted unchecked.
            if (configuration != null && configuration.PerformVolumeImageVerification)
            {
                try
                {
                    _volumeImageChecker.CheckVolumeImagesChain(volumeImage);
                }
                catch (Exception ex)
                {
                    // Wraps any checker error in an InvalidOperationException with a localized
                    // message, keeping the original as the inner exception.
                    throw new InvalidOperationException(RollupLocalization.VolumeImageVerificationFailedWithException, ex);
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Catch all exception during delete operation")]
        private void DeleteUnlockedVolumeImagesChain(VolumeImagesChainCollection volumeImagesChain)
        {
            foreach (IVolumeImageInternal volumeImage in volumeImagesChain.Cast<IVolumeImageInternal>())
            {
                // Marks each eligible image uncommitted before the deleter runs, using the same
                // condition as the deletedChain filter below.
                if (!volumeImage.IsDeleted && _volumeImageLocks.All(x => string.CompareOrdinal(x.LockedImage.Id, volumeImage.Id) != 0))
                {
                    volumeImage.MarkUncommitted();
                }
            }

            // Lazily evaluated, so the lock and deleted state are read when the deleter enumerates
            // it.
            var deletedChain = volumeImagesChain.Cast<IVolumeImageInternal>()
                .Where(x => !x.IsDeleted && _volumeImageLocks.All(y => string.CompareOrdinal(y.LockedImage.Id, x.Id) != 0));

            // The complement of deletedChain: an image counts as skipped if it is already deleted
            // or still locked.
            var skippedChain = volumeImagesChain.Cast<IVolumeImageInternal>()
                .Where(x => x.IsDeleted || _volumeImageLocks.Any(y => string.CompareOrdinal(y.LockedImage.Id, x.Id) == 0));

            foreach (var skippedImage in skippedChain)
            {
                var isLocked = _volumeImageLocks.Any(x => string.CompareOrdinal(x.LockedImage.Id, skippedImage.Id) == 0);
                // The suffix depends on the two flags: deleted only gives "was deleted", locked
                // only gives "was locked", and both give "was deleted" then "and locked".
                _logger.Debug($"Delete '{skippedImage.DisplayName}' was skipped because volume image {(skippedImage.IsDeleted ? "was deleted" : string.Empty)}" +
                              $"{(isLocked ? skippedImage.IsDeleted ? "and locked" : "was locked" : string.Empty)}");
            }

            // The deleter is built from the filtered images and reports through ReportProgress,
            // scaled like merge progress.
            var deleter = _volumeImageDeleterFactory.Create(deletedChain, _repositoriesProvider);
            // Started with CancellationToken.None and waited on, so deletion runs to the end and
            // this method blocks until it does.
            deleter.StartDelete(CancellationToken.None,
                x =>
                {
                    ReportProgress((ulong)(x * _progressRatio), RollupPhase.DeleteObsoleteVolumeImageChains);
                },
                false,
                (image, exception) =>
                {
                    // A failed delete does not stop the others; the image is logged and only
                    // removed from its recovery point.
                    _logger.ErrorException($"Delete '{image.DisplayName}' failed; removing from recovery point.", exception);
                    ((IVolumeImageInternal)image).DeleteFromRecoveryPoint();
                }).Wait();
        }

        /// <summary>
        /// Makes the image before the merged one point forward to the merged image alone, replacing
        /// whatever next images it had.
        /// </summary>
        private static void ResolvePreviousImageDependencies(IVolumeImageInternal mergedVolumeImage = null)
        {
            if (mergedVolumeImage.PreviousImage == null)
            {
                return;
            }

            ((IVolumeImageInternal)mergedVolumeImage.PreviousImage).ReplaceNextImages(new IVolumeImage[] { mergedVolumeImage });
        }

        /// <summary>
        /// Points every non-deleted next image back at the merged image, in both the image links
        /// and the volume snapshot parent.
        /// </summary>
        private static void ResolveNextImagesDependencies(IVolumeImageInternal mergedVolumeImage = null)
        {
            if (mergedVolumeImage.NextImages == null)
            {
                return;
            }

            // A null NextImages means nothing to relink; deleted next images are logged and left
            // unchanged.
            foreach (var nextImage in mergedVolumeImage.NextImages.Cast<IVolumeImageInternal>())
            {
                if (!nextImage.IsDeleted)
                {
                    nextImage.SetPreviousImage(mergedVolumeImage);
                    nextImage.VolumeSnapshot.SetParent(mergedVolumeImage.VolumeSnapshot, true);
                }
                else
                {
                    _logger.Warn($"Volume image '{nextImage.NameForLog}' was marked as deleted. Do not resolve next images dependencies for it.");
                }
            }
        }

        /// <summary>
        /// Returns the live neighbours of a source chain: the last ordered image's previous image
        /// and the first ordered image's next images, each kept only if not deleted.
        /// </summary>
        private static IList<IVolumeImage> GetVolumeImageRelatives(IEnumerable<IVolumeImage> sourceChain)
        {
            // Orders by creation time, newest first, then reorders with BubbleSort using a
            // predicate on whether the list already holds an image's PreviousImage.
            var actualChain = sourceChain
                .OrderByDescending(x => x.UtcCreatedTimestamp)
                .ToList()
                .BubbleSort((imgs, x) => imgs.Contains(x.PreviousImage))
                .ToList();

            // An empty chain makes First throw, but MergeChains only passes chains with more than
            // one image.
            var oldestImage = actualChain.First();
            var newestImage = actualChain.Last();

            // Returned as a List so that ReplaceRelativesWithMergedVolumeImages can replace and
            // add entries in place.
            var result = new List<IVolumeImage>();

            // A null or deleted previous image is left out, so the result may be empty.
            if (newestImage.PreviousImage != null && !((IVolumeImageInternal)newestImage.PreviousImage).IsDeleted)
            {
                result.Add(newestImage.PreviousImage);
            }

            if (oldestImage.NextImages != null && oldestImage.NextImages.Any())
            {
                result.AddRange(oldestImage.NextImages.Cast<IVolumeImageInternal>().Where(x => !x.IsDeleted));
            }

            return result;
        }

        /// <summary>
        /// Stores the cell bounds and the ad hoc flag in the merged image's header through
        /// UpdateHeader.
        /// </summary>
        private static void SetMergedVolumeImageGranularityCell(IVolumeImageInternal mergedVolumeImage, GranularityCell granularityCell, bool isAdhoc)
        {
            mergedVolumeImage.UpdateHeader(header =>
            {
                var rollupGranularityCell = new RollupGranularityCell
                {
                    IsAdHoc = isAdhoc,
                    LowerBound = granularityCell.LowerBound,
                    UpperBound = granularityCell.UpperBound
                };

                header.ReplayInfo.RollupGranularityCell = rollupGranularityCell;
            });
        }


        private void BeginTransaction()
        {
            // A new transaction each run; nothing from an earlier run is kept.
            _transaction = new CellRollupTransaction();
            _mergedVolumeImages.Clear();
            _obsoleteVolumeImages.Clear();
            _logger.Trace("Cell rollup transaction has been started successfully");
        }

        private void CancelTransaction()
        {
            // Only drops the reference and logs; nothing persisted to metadata is undone here.
            _transaction = null;
            _logger.Trace("Cell rollup transaction has been canceled");
        }

        private void EndTransaction()
        {
            // The steps below run in a fixed order; each metadata write persists the transaction
            // state reached so far.
            _logger.Trace("Finishing cell rollup transaction ...");
            
            // With no transaction or an empty one, nothing is persisted, committed or deleted, and
            // the locks are left for the finally block.
            if (_transaction == null || _transaction.IsEmpty)
            {
                _logger.Trace("Cell rollup transaction contains no changes or has been cancelled");
                return;
            }
            
            // Captures the original parent and child version numbers before any link is changed.
            SaveDependenciesToTransaction();
            
            // Persists the transaction, with the original dependencies, before the links are
            // rewritten.
            AgentRepository.WriteAgentCustomMetadata(
                AgentId, "cellRollupTransaction", _transaction);

            // A failure here deletes the failing merged image and propagates, leaving the last
            // written record in metadata.
            ResolveDependenciesForMergedVolumeImages();

            // Once relinking succeeds, the original dependencies are no longer kept and the record
            // is written again without them.
            _transaction.OriginalFileVersionDependencies.Clear();

            AgentRepository.WriteAgentCustomMetadata(
                AgentId, "cellRollupTransaction", _transaction);

            // Committed before the obsolete images are deleted, so the merged images are already
            // committed when their sources go.
            MarkMergedVolumeImagesAsCommitted();

            // The obsolete images must be unlocked first, since the delete step skips any image
            // still locked by this run.
            UnlockAndDeleteObsoleteVolumeImages();

            AddMergedVolumeImagesToRecoveryPointsStorage();

            // A null transaction is written as the final record, marking this run's changes as
            // complete.
            _transaction = null;

            AgentRepository.WriteAgentCustomMetadata(
                AgentId, "cellRollupTransaction", _transaction);

            _logger.Trace("Cell rollup transaction has been finished successfully");

            // Verification comes last, after the transaction record has been cleared.
            VerifyMergedVolumeImages();
        }

        /// <summary>
        /// Queues the merged image's snapshot number for commit and stores its relatives, computed
        /// from the source chain while its links are intact.
        /// </summary>
        private void CommitInTransaction(IVolumeImage mergedVolumeImage, VolumeImagesChainCollection sourceChain)
        {
            var generatedImage = (IVolumeImageInternal)mergedVolumeImage;

            var versionNumberToCommit = generatedImage.VolumeSnapshot.Number;
            IList<IVolumeImage> relatives = GetVolumeImageRelatives(sourceChain);

            _transaction.FileVersionNumbersToCommit.Add(versionNumberToCommit);
            _mergedVolumeImages.Add(new MergedVolumeImage(generatedImage, relatives));
        }

        /// <summary>
        /// Flattens chains into single images; an image in two chains is queued twice.
        /// </summary>
        private void DeleteInTransaction(IEnumerable<VolumeImagesChainCollection> obsoleteVolumeImageChains)
        {
            foreach (var obsoleteVolumeImageChain in obsoleteVolumeImageChains)
            {
                DeleteInTransaction(obsoleteVolumeImageChain);
            }
        }

        private void DeleteInTransaction(IEnumerable<IVolumeImage> obsoleteVolumeImages)
        {
            foreach (IVolumeImageInternal imageToDelete in obsoleteVolumeImages.Cast<IVolumeImageInternal>())
            {
                // Only the snapshot number and the image are recorded; the actual delete happens
                // in UnlockAndDeleteObsoleteVolumeImages.
                var versionNumberToDelete = imageToDelete.VolumeSnapshot.Number;
                _transaction.FileVersionNumbersToDelete.Add(versionNumberToDelete);
                _obsoleteVolumeImages.Add(imageToDelete);
            }
        }

        /// <summary>
        /// For each merged image, records the dependencies of its relatives, its previous image and
        /// its next images.
        /// </summary>
        private void SaveDependenciesToTransaction()
        {
            foreach (var mergedVolumeImage in _mergedVolumeImages)
            {
                SaveDependenciesToTransaction(mergedVolumeImage.Relatives);
                SaveDependenciesToTransaction(mergedVolumeImage.Image.PreviousImage);
                SaveDependenciesToTransaction(mergedVolumeImage.Image.NextImages);
            }
        }

        /// <summary>
        /// A null collection records nothing; each entry goes through the single-image overload
        /// below.
        /// </summary>
        private void SaveDependenciesToTransaction(IEnumerable<IVolumeImage> volumeImages)
        {
            if (volumeImages == null)
            {
                return;
            }

            foreach (var volumeImage in volumeImages)
            {
                SaveDependenciesToTransaction(volumeImage);
            }
        }

        private void SaveDependenciesToTransaction(IVolumeImage volumeImage)
        {
            // A null image, such as a missing previous image, records nothing.
            if (volumeImage == null)
            {
                return;
            }

            var fileVersionInternal = ((IVolumeImageInternal)volumeImage).VolumeSnapshot;

            // Deduplicated by file version number, so an image reached through several merged
            // images is saved once, with its first-seen links.
            if (_transaction.OriginalFileVersionDependencies.Any(x => x.FileVersionNumber == fileVersionInternal.Number))
            {
                return;
            }

            // Saves the snapshot's number, parent number and the numbers of all its child
            // snapshots, as they are before relinking.
            var fileVersionDependency = new FileVersionDependency
            {
                FileVersionNumber = fileVersionInternal.Number,
                ParentNumber = fileVersionInternal.ParentNumber
            };

            foreach (var childNumber in fileVersionInternal.ChildSnapshots.Select(s => s.Number))
            {
                fileVersionDependency.ChildVersionNumbers.Add(childNumber);
            }

            _transaction.OriginalFileVersionDependencies.Add(fileVersionDependency);
        }

        private void MarkMergedVolumeImagesAsCommitted()
        {
            // Runs only after dependencies are resolved, so an image is never committed before its
            // links point to it.
            foreach (var volumeImage in MergedVolumeImages)
            {
                volumeImage.MarkCommitted();
            }
        }

        private void ResolveDependenciesForMergedVolumeImages()
        {
            // Runs for all merged images first, so each one's relatives already refer to other
            // merged images before any relinking starts.
            ReplaceRelativesWithMergedVolumeImages();

            foreach (var mergedVolumeImage in _mergedVolumeImages)
            {
                // Hands the updated relatives to the image, then rewires the neighbour links in
                // both directions.
                mergedVolumeImage.ResolveRelatives();
                ResolveDependencies(mergedVolumeImage.Image);
            }
        }

        /// <summary>
        /// When one merged image's relative matches another merged image by agent, driver volume,
        /// epoch and repository, the relative is replaced by that merged image and a back-link is
        /// added.
        /// </summary>
        private void ReplaceRelativesWithMergedVolumeImages()
        {
            foreach (var mergedVolumeImage in _mergedVolumeImages)
            {
                for (var i = 0; i < mergedVolumeImage.Relatives.Count; i++)
                {
                    var relative = mergedVolumeImage.Relatives[i];
                    // Excludes the image itself; the first match in merge order wins.
                    var mergedVolumeImageRelative = _mergedVolumeImages.FirstOrDefault(m =>
                        m != mergedVolumeImage &&
                        m.Image.AgentId == relative.AgentId &&
                        m.Image.DriverVolumeId == relative.DriverVolumeId &&
                        m.Image.EpochNumber == relative.EpochNumber &&
                        m.Image.RepositoryId == relative.RepositoryId);

                    if (mergedVolumeImageRelative == null)
                    {
                        continue;
                    }

                    // Replacing by index works because Relatives is the mutable List built by
                    // GetVolumeImageRelatives.
                    mergedVolumeImage.Relatives[i] = mergedVolumeImageRelative.Image;

                    // The Contains check stops a second link when both sides are processed.
                    if (!mergedVolumeImageRelative.Relatives.Contains(mergedVolumeImage.Image))
                    {
                        mergedVolumeImageRelative.Relatives.Add(mergedVolumeImage.Image);
                    }
                }
            }
        }

        private void UnlockAndDeleteObsoleteVolumeImages()
        {
            // Wraps all queued images, including those from merge source chains and delete chains,
            // in one chain collection.
            var chain = new VolumeImagesChainCollection(_obsoleteVolumeImages);

            // Releases this run's locks on exactly these images; images not found among the locks
            // are logged as errors.
            UnlockVolumeImages(chain);

            DeleteUnlockedVolumeImagesChain(chain);
        }

        private void AddMergedVolumeImagesToRecoveryPointsStorage()
        {
            // Added in merge order; the first failure is logged and rethrown, so later merged
            // images are not added.
            foreach (var mergedVolumeImage in MergedVolumeImages)
            {
                try
                {
                    // Called after the merged images are committed and the obsolete images
                    // deleted.
                    _recoveryPointsStorage.AddVolumeImage(mergedVolumeImage, false);
                }
                catch (Exception ex)
                {
                    LogFailedToAddMergedVolumeImage(ex, mergedVolumeImage);
                    throw;
                }
            }
        }

        private void LockVolumeImageChains(IEnumerable<IEnumerable<IVolumeImage>> volumeImageChains)
        {
            // Flattens all chains and locks each image individually.
            LockVolumeImages(volumeImageChains.SelectMany(x => x));
        }

        private void LockVolumeImages(IEnumerable<IVolumeImage> volumeImages)
        {
            foreach (var volumeImage in volumeImages)
            {
                // Each lock is stored so it can later be found by image Id and disposed.
                _volumeImageLocks.Add(volumeImage.LockImage(VolumeImageLockPurposeFlags.Rollup));
            }
        }

        /// <summary>
        /// Disposes every remaining lock, walking the collection from the last index down to the
        /// first, and logs each one as an error when showError is set.
        /// </summary>
        private void UnlockVolumeImages(bool showError)
        {
            for (var i = _volumeImageLocks.Count - 1; i >= 0; i--)
            {
                // Walking backwards means each removal does not shift the indexes still to be
                // visited.
                var lockObj = _volumeImageLocks.ElementAt(i);
                lockObj.Dispose();
                _volumeImageLocks.Remove(lockObj);

                if (showError)
                {
                    _logger.Error($"Volume image {((IVolumeImageInternal)lockObj.LockedImage).NameForLog} haven't been unlocked during regular rollup process. This indicates a bug");
                }
            }
        }

        private void UnlockVolumeImages(IEnumerable<IVolumeImage> volumeImages)
        {
            foreach (var volumeImage in volumeImages)
            {
                // Matches the lock by ordinal comparison of image Ids, so the lookup does not
                // depend on the image object's identity.
                var lockObj = _volumeImageLocks.FirstOrDefault(x => string.CompareOrdinal(x.LockedImage.Id, volumeImage.Id) == 0);

                if (lockObj != null)
                {
                    lockObj.Dispose();
                    _volumeImageLocks.Remove(lockObj);
                }
                else
                {
                    _logger.Error($"Failed to find volume image {((IVolumeImageInternal)volumeImage).NameForLog} in locked images collection. This indicates a bug");
                }
            }
        }

        /// <summary>
        /// Adds to the shared counter and reports it, clamped to the plan's display total; for
        /// example, total 1000, counter 950, adding 100 reports 1000.
        /// </summary>
        private void ReportProgress(ulong additionalWorkDone, string phase)
        {
            Interlocked.Add(ref _workDone, (long)additionalWorkDone);
            if (_progressCallback != null)
            {
                // Reads the counter again after adding, so the value reported includes updates
                // from other callbacks.
                _progressCallback((ulong)Math.Min((ulong)Interlocked.Read(ref _workDone), _totalBytesToShow), phase);
            }
        }

        /// <summary>
        /// Resets the counter and sets the ratio to zero, then reports the full total, so the
        /// callback receives exactly the display total.
        /// </summary>
        private void ReportAllWorkDone()
        {
            Interlocked.Exchange(ref _workDone, 0);
            // With a zero ratio any later merge or delete callback adds nothing.
            _progressRatio = 0;
            ReportProgress(_totalBytesToShow, string.Empty);

            if (IsInReplicationContext)
            {
                _rollupLogger.Debug($"Replication rollup was completed for agent '{_plan.AgentInfoSummary.NameForLog}'");
            }
            else
            {
                _rollupLogger.Debug($"Rollup was completed for agent '{_plan.AgentInfoSummary.NameForLog}', granularity cell from '{_plan.Cell.LowerBound}' to '{_plan.Cell.UpperBound}'");
            }
        }

        private void DumpVolumeImagesInPlan()
        {
            // Dumping is skipped for replication plans and when the configuration does not enable
            // it.
            if (!IsDumpVolumeImages || IsInReplicationContext)
            {
                return;
            }

            Dump(_plan.ChainsToMerge);
        }

        private void Dump(IEnumerable<VolumeImagesChainCollection> chains)
        {
            if (!IsDumpVolumeImages)
            {
                return;
            }

            // Dumps only the first image of each chain, with the suffix "old".
            foreach (var c in chains)
            {
                var volumeImage = c.First();
                Dump(volumeImage, "old");
            }
        }

        private void Dump(IVolumeImage volumeImage, string nameSuffix)
        {
            if (IsDumpVolumeImages)
            {
                // Hands the image and suffix to the checker only while dumping is enabled in the
                // configuration.
                _volumeImageChecker.DumpVolumeImagesChainIndex(volumeImage, nameSuffix);
            }
        }

        private void LogRollupStarted()
        {
            // A plan with no chains to merge is logged as leaving no recovery point in this cell.
            if (!_plan.ChainsToMerge.Any())
            {
                LogNoRecoveryPointAfterRollup(_plan);
            }

            if (!IsInReplicationContext)
            {
                // Resolves each image's recovery point name and removes duplicates, so the count
                // is of recovery points rather than images.
                var recoveryPoints = _plan.AllVolumeImages.Select(x => _recoveryPointsStorage.GetRecoveryPoint(x.RecoveryPointId, false).DisplayName).Distinct().ToList();

                _rollupLogger.Debug($"{_plan.Operation.ToLocalizedString()} for agent '{_plan.AgentInfoSummary.NameForLog}': rolling up granularity cell from " +
                                    $"'{_plan.Cell.LowerBound}' to '{_plan.Cell.UpperBound}'. "
                                    + $"Total recovery points count within cell {recoveryPoints.Count()}");

                // Lists the points as a numbered list, starting at 1, one per line.
                _rollupLogger.Debug(string.Join("\r\n", recoveryPoints.Select((x, index) => SafeFormatter.Format(RollupLocalization.Culture, "{0} - {1}", index + 1, x))));

                _logger.Debug($"{_plan.Operation.ToLocalizedString()} for agent '{_plan.AgentInfoSummary.NameForLog}': rolling up granularity cell from " +
                              $"'{_plan.Cell.LowerBound}' to '{_plan.Cell.UpperBound}'");
            }
        }

        private void LogRollupFailed(Exception ex, CellRollupPlan plan)
        {
            // Uses the plan argument rather than _plan, but IsInReplicationContext still reads
            // _plan, which the finally block clears only after this call.
            if (IsInReplicationContext)
            {
                _logger.ErrorException($"Rollup for agent '{plan.AgentInfoSummary.NameForLog}': Failed to rollup during replication", ex);
            }
            else
            {
                _logger.ErrorException($"{plan.Operation.ToLocalizedString()} for agent '{plan.AgentInfoSummary.NameForLog}': Failed to rollup granularity cell from '{plan.Cell.LowerBound}' to '{plan.Cell.UpperBound}'",
                    ex);
            }
        }

        private void LogFailedToAddMergedVolumeImage(Exception ex, IVolumeImageInternal mergedVolumeImage)
        {
            if (IsInReplicationContext)
            {
                // Each message names the merged image and, outside replication, the cell bounds.
                _logger.ErrorException($"{OperationNameForLog} for agent '{_plan.AgentInfoSummary.NameForLog}': Failed to add merged volume image {mergedVolumeImage.NameForLog} to recovery points collection during replication'", ex);
            }
            else
            {
                _logger.ErrorException($"{OperationNameForLog} for agent '{_plan.AgentInfoSummary.NameForLog}': Failed to add merged volume image {mergedVolumeImage.NameForLog} to recovery points collection '{_plan.Cell.LowerBound}' to '{_plan.Cell.UpperBound}'", ex);
            }
        }

        /// <summary>
        /// Marks the end of queuing one source chain's images for deletion; this and the logging
        /// methods below only log and change no state.
        /// </summary>
        private void LogEndDeletingObsoleteVolumeImagesFromChain(IVolumeImageInternal mergedVolumeImage)
        {
            if (IsInReplicationContext)
            {
                _logger.Debug($"{OperationNameForLog} for agent '{_plan.AgentInfoSummary.NameForLog}' finished deleting obsolete volume images from chain with newest volume image {mergedVolumeImage.DisplayName} during replication");
            }
            else
            {
                _logger.Debug($"{OperationNameForLog} for agent '{_plan.AgentInfoSummary.NameForLog}' finished deleting obsolete volume images from chain with newest volume image {mergedVolumeImage.DisplayName} from granularity cell from '{_plan.Cell.LowerBound}' to '{_plan.Cell.UpperBound}'");
            }
        }

        private void LogBeginDeletingObsoleteVolumeImagesFromChain(IVolumeImageInternal mergedVolumeImage)
        {
            if (IsInReplicationContext)
            {
                _logger.Debug($"{OperationNameForLog} for agent '{_plan.AgentInfoSummary.NameForLog}' deleting obsolete volume images from chain with newest volume image {mergedVolumeImage.DisplayName} during replication");
            }
            else
            {
                _logger.Debug($"{OperationNameForLog} for agent '{_plan.AgentInfoSummary.NameForLog}' deleting obsolete volume images from chain with newest volume image {mergedVolumeImage.DisplayName} from granularity cell from '{_plan.Cell.LowerBound}' to '{_plan.Cell.UpperBound}'");
            }
        }

        private void LogBeginMergeChains()
        {
            if (IsInReplicationContext)
            {
                _logger.Debug($"{OperationNameForLog} for agent '{_plan.AgentInfoSummary.NameForLog}': merging volume images during replication");
            }
            else
            {
                _logger.Debug($"{OperationNameForLog} for agent '{_plan.AgentInfoSummary.NameForLog}': merging volume images within granularity cell from '{_plan.Cell.LowerBound}' to '{_plan.Cell.UpperBound}'");
            }
        }

        private void LogNothingToMerge()
        {
            if (IsInReplicationContext)
            {
                _logger.Debug($"{OperationNameForLog} for agent '{_plan.AgentInfoSummary.NameForLog}': There are no volume images for merge during replication");
            }
            else
            {
                _logger.Debug($"{OperationNameForLog} for agent '{_plan.AgentInfoSummary.NameForLog}': There are no volume images for merge within granularity cell from '{_plan.Cell.LowerBound}' to '{_plan.Cell.UpperBound}'");
            }
        }

        /// <summary>
        /// Writes the message to both the general logger and the rollup logger.
        /// </summary>
        private void LogNoRecoveryPointAfterRollup(CellRollupPlan plan)
        {
            if (IsInReplicationContext)
            {
                string message = $"{plan.Operation.ToLocalizedString()} for agent '{plan.AgentInfoSummary.NameForLog}': no suitable recovery point to stay after replication rollup was found";
                _logger.Debug(message);
                _rollupLogger.Debug(message);
            }
            else
            {
                string message = $"{plan.Operation.ToLocalizedString()} for agent '{plan.AgentInfoSummary.NameForLog}': no suitable recovery point to stay after rollup was found for granularity cell from '{plan.Cell.LowerBound}' to '{plan.Cell.UpperBound}'";
                _logger.Debug(message);
                // The rollup logger receives the operation, agent name and cell bounds as extra
                // arguments along with the message.
                _rollupLogger.Debug(message, plan.Operation.ToLocalizedString(), plan.AgentInfoSummary.NameForLog, plan.Cell.LowerBound, plan.Cell.UpperBound);
            }
        }

        /// <summary>
        /// Pairs a merged image with the list of neighbours it must be linked to when the
        /// transaction ends.
        /// </summary>
        private class MergedVolumeImage
        {
            public MergedVolumeImage(IVolumeImageInternal image, IList<IVolumeImage> relatives)
            {
                Image = image;
                Relatives = relatives;
            }

            public IVolumeImageInternal Image { get; }
            /// <summary>
            /// Kept mutable so that ReplaceRelativesWithMergedVolumeImages can swap entries and add
            /// back-links.
            /// </summary>
            public IList<IVolumeImage> Relatives { get; }

            public void ResolveRelatives()
            {
                // Passes the current relatives list, so any replacements made earlier are
                // included.
                Image.ResolveRelatives(Relatives);
            }
        }
    }
}
