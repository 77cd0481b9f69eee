/*
 * Builds the rollup plan for one time-granularity cell of an agent: which chains of volume images
 * get merged and which get deleted. A remote delete builds its chains from the caller's image ids
 * alone. Every other operation works one repository at a time. It gathers recovery points that
 * must not be merged, and for a rollup it searches anchor recovery points and queues leaf images
 * for deletion. It then hands chain building and splitting to the chains builder. Within a
 * repository group the forbiddenToMerge list grows step by step, so each later step sees what
 * earlier steps added. Finally the calculator sizes the finished plan.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Repositories;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Rollup;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.Rollup
{    
    /// <summary>
    /// Creates plan
    /// </summary>
    public partial class CellRollupPlanner : ICellRollupPlanner
    {
        /// <summary>
        /// Builds, copies and splits image chains; all chain discovery outside this class goes
        /// through it.
        /// </summary>
        private readonly IVolumeImagesChainsBuilder _chainsBuilder;

        /// <summary>
        /// Computes the byte totals stored on every finished plan.
        /// </summary>
        private readonly IRollupCellCalculator _rollupCellCalculator;

        /// <summary>
        /// Queries images and recovery points of the agent by id, time bounds or repository role.
        /// </summary>
        private readonly IRollupHelper _rollupHelper;

        private readonly IRollupLogger _rollupLogger;

        /// <summary>
        /// Loads recovery points by id; used for anchors, pinned points and points newly forbidden
        /// to merge.
        /// </summary>
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;

        /// <summary>
        /// Raises the skip events when seed-drive or not-replicated recovery points block merging.
        /// </summary>
        private readonly IEventGenerator _eventGenerator;

        /// <summary>
        /// Initializes a new instance of the <see cref="CellRollupPlanner"/> class.
        /// </summary>
        /// <param name="chainsBuilder">The chains builder.</param>
        /// <param name="calculator">The calculator.</param>
        /// <param name="rollupHelper">The rollup helper.</param>
        /// <param name="rollupLogger">The rollup logger.</param>
        public CellRollupPlanner(
            IVolumeImagesChainsBuilder chainsBuilder, 
            IRollupCellCalculator calculator,
            IRollupHelper rollupHelper,
            IRollupLogger rollupLogger,
            IRecoveryPointsProvider recoveryPointsProvider,
            IEventGenerator eventGenerator)
        {
            // The dependencies are stored as given; nothing is checked for null here.
            _chainsBuilder = chainsBuilder;
            _rollupCellCalculator = calculator;
            _rollupHelper = rollupHelper;
            _rollupLogger = rollupLogger;
            _recoveryPointsProvider = recoveryPointsProvider;
            _eventGenerator = eventGenerator;
        }


        /// <summary>
        /// Creates a plan for the given cell based on the provided.
        /// </summary>
        /// <param name="agentInfoSummary">The summary information for the protected agent.</param>
        /// <param name="cell">The information of the time granularity cell.</param>
        /// <param name="operation">The operation type.</param>
        /// <param name="imageIdsToDelete">Images id to delete</param>
        /// <returns>
        /// A rollup plan for the given cell.
        /// </returns>
        public CellRollupPlan CreatePlan(
            AgentInfoSummary agentInfoSummary,
            GranularityCell cell,
            RollupOperation operation,
            IEnumerable<string> imageIdsToDelete = null)
        {
            CellRollupPlan plan = null;

            // A RemoteDelete needs imageIdsToDelete; with the default null the ToList call throws
            // ArgumentNullException. Every other operation ignores the ids.
            if (operation == RollupOperation.RemoteDelete)
            {
                plan = CreateRemoteDeletePlan(agentInfoSummary, cell, imageIdsToDelete.ToList());
            }
            else
            {
                plan = CreateRollupPlan(agentInfoSummary, cell, operation);
            }

            return plan;
        }

        private CellRollupPlan CreateRollupPlan(
            AgentInfoSummary agentInfoSummary,
            GranularityCell cell,
            RollupOperation operation)
        {
            // The images of the cell are taken once into an array, so grouping and the later
            // Except calls all work on the same snapshot.
            var allVolumeImages = _rollupHelper.GetAllVolumeImages(agentInfoSummary.Id, cell.LowerBound, cell.UpperBound).ToArray();

            var chainsToMerge = new List<VolumeImagesChainCollection>();
            var chainsToDelete = new List<VolumeImagesChainCollection>();
            var allVolumeImagesWithinCell = new List<IVolumeImage>();

            // Each repository is planned on its own, and its chains are added to the cell-wide
            // lists.
            foreach (var volumeImagesGroup in allVolumeImages.GroupBy(x => x.RepositoryId))
            {
                // For an ad hoc delete, chains are always built, whether or not anchors exist.
                bool isAdHocDelete = IsAdHocDelete(operation);
                bool shouldFollowToChainsBuilding = isAdHocDelete;
                var chainsToMergeWithinCell = new List<VolumeImagesChainCollection>();
                var chainsToDeleteWithinCell = new List<VolumeImagesChainCollection>();
                // The forbidden list is computed again for every repository group. So the
                // seed-drive and replication queries, and any skip events, run once per group.
                var forbiddenToMerge = GetForbiddenToMergeRecoveryPoints(agentInfoSummary, cell, operation);

                // Anchors are searched only for a rollup and only when no image in this repository
                // group is orphaned. Otherwise shouldFollowToChainsBuilding stays false for a
                // rollup, and the group adds no merge or delete chains.
                if (IsRollup(operation) && ContainsOrphans(volumeImagesGroup) == false)
                {
                    // Anchor search is logged only on the rollup path; the ad hoc path logs just
                    // the final plan.
                    _rollupLogger.Debug("=========CREATING PLAN FOR CELL FROM {0} TO {1}=========", cell.LowerBound, cell.UpperBound);
                    var anchorsRecoveryPoints = GetAnchorRecoveryPoints(volumeImagesGroup.ToList());
                    // Anchors are added to the forbidden list, so later splitting keeps them
                    // intact. When none are found, a rollup group gets no chains at all.
                    forbiddenToMerge.AddRange(anchorsRecoveryPoints);
                    if (anchorsRecoveryPoints.Any())
                    {
                        shouldFollowToChainsBuilding = true;

                        // Every image of every anchor recovery point is left out of the candidate
                        // images, not only the image that led to the anchor.
                        var omittedImages = anchorsRecoveryPoints.SelectMany(v => v.VolumeImages).ToArray();
                        var imagesExceptAnchors = volumeImagesGroup.Except(omittedImages).ToArray();

                        // Only leaf images (no next images) that are not pinned are candidates to
                        // delete. Their ancestors are gathered later by walking back from each
                        // leaf.
                        var imagesForDeletion = imagesExceptAnchors.Where(vi => vi.NextImages.Any() == false && vi.Header.IsPinned == false).ToArray();
                        // A recovery point counts as pinned only if every one of its images in
                        // this group is pinned; one unpinned image keeps it out of the list.
                        var pinnedPoints =
                            volumeImagesGroup.GroupBy(x => x.RecoveryPointId)
                                .Where(x => x.Any() && x.All(y => y.Header.IsPinned))
                                .SelectMany(x => x)
                                .ToList();

                        // This call may add recovery points to forbiddenToMerge. BuildChainsInCell
                        // below then sees them as well.
                        AddOmittedChainsToDeleteChains(imagesForDeletion, chainsToDeleteWithinCell, agentInfoSummary, imagesExceptAnchors, forbiddenToMerge, pinnedPoints);
                        LogPlan(imagesForDeletion, imagesExceptAnchors, anchorsRecoveryPoints, forbiddenToMerge, cell, operation, agentInfoSummary);
                    }
                }

                if (shouldFollowToChainsBuilding)
                {
                    // chainsToDeleteWithinCell may already hold the omitted-leaf chains from
                    // above. BuildChainsInCell takes them in, splits them, and writes them back.
                    BuildChainsInCell(isAdHocDelete, volumeImagesGroup.ToList(), forbiddenToMerge, chainsToMergeWithinCell, chainsToDeleteWithinCell);

                    // A delete chain whose images all appear in merge chains is dropped, so no
                    // image is both merged and deleted.
                    ResolveChainsWithDuplicatedImages(chainsToDeleteWithinCell, chainsToMergeWithinCell);
                }

                // A merge chain of one image has nothing to merge with and is dropped; delete
                // chains of any length are kept.
                var chainsToMergeWithinCellEx = RemoveChainsWithSingleImage(chainsToMergeWithinCell);
                var chainsToDeleteWithinCellEx = chainsToDeleteWithinCell;

                // Only AdHocChainDelete keeps chains holding orphaned images; every other
                // operation filters them out of both lists.
                if (IsRemoveOrphantsFromPlan(operation))
                {
                    chainsToMergeWithinCellEx = RemoveOrphants(chainsToMergeWithinCellEx);
                    chainsToDeleteWithinCellEx = RemoveOrphants(chainsToDeleteWithinCellEx);
                }

                chainsToMerge.AddRange(chainsToMergeWithinCellEx);
                chainsToDelete.AddRange(chainsToDeleteWithinCellEx);
                // Every image of the group goes into the plan's image list, even one that ended up
                // in no chain.
                allVolumeImagesWithinCell.AddRange(volumeImagesGroup);
            }

            var plan = new CellRollupPlan(agentInfoSummary, cell, allVolumeImagesWithinCell, chainsToMerge, chainsToDelete, operation);

            LogPlan(chainsToMerge, chainsToDelete, cell);

            // The displayed total is set to the same value as the work total.
            plan.TotalBytesToDo = _rollupCellCalculator.GetTotalBytesToDo(plan);
            plan.TotalBytesToShow = plan.TotalBytesToDo;
            return plan;
        }

        /// <summary>
        /// Collects recovery points that must not be merged: seed-drive points between the cell
        /// bounds and points not yet replicated up to the upper bound. The returned list is new on
        /// each call and is later extended by the caller.
        /// </summary>
        private List<IRecoveryPoint> GetForbiddenToMergeRecoveryPoints(AgentInfoSummary agentInfoSummary, GranularityCell cell, RollupOperation operation)
        {
            var forbiddenToMerge = new List<IRecoveryPoint>();
            var seedDriveRps = _rollupHelper.GetSeedDriveRecoveryPoints(agentInfoSummary.Id, cell.LowerBound, cell.UpperBound);
            forbiddenToMerge.AddRange(seedDriveRps);

            // One event details object, built from the agent id and display name, serves all four
            // possible events.
            RollupJobSkippedEventDetailsInfo rollupJobSkippedEventDetailsInfo = new RollupJobSkippedEventDetailsInfo(agentInfoSummary.Id, agentInfoSummary.DisplayName);
            if (seedDriveRps.Any())
            {
                // Events are raised only for the two ad hoc deletes and for Rollup. Other
                // operations such as Full still get the points forbidden, but raise no event.
                if (operation == RollupOperation.AdHocDelete || operation == RollupOperation.AdHocChainDelete)
                {
                    _eventGenerator.GenerateEvent<AdHocDeleteSkippedDueToRecoveryPointsInOutstandingSeedDriveEvent, RollupJobSkippedEventDetailsInfo>(rollupJobSkippedEventDetailsInfo);
                }
                else if (operation == RollupOperation.Rollup)
                {
                    _eventGenerator.GenerateEvent<RollupSkippedDueToRecoveryPointsInOutstandingSeedDriveEvent, RollupJobSkippedEventDetailsInfo>(rollupJobSkippedEventDetailsInfo);
                }
            }

            // This query uses only the upper bound, so not-replicated points older than the cell
            // are forbidden too.
            var notReplicatedRps = _rollupHelper.GetNotReplicatedRecoveryPoints(agentInfoSummary.Id, cell.UpperBound);
            forbiddenToMerge.AddRange(notReplicatedRps);

            if (notReplicatedRps.Any())
            {
                if (operation == RollupOperation.AdHocDelete || operation == RollupOperation.AdHocChainDelete)
                {
                    _eventGenerator.GenerateEvent<AdHocDeleteSkippedDueToNotReplicatedRecoveryPointsEvent, RollupJobSkippedEventDetailsInfo>(rollupJobSkippedEventDetailsInfo);
                }
                else if (operation == RollupOperation.Rollup)
                {
                    _eventGenerator.GenerateEvent<RollupSkippedDueToNotReplicatedRecoveryPointsEvent, RollupJobSkippedEventDetailsInfo>(rollupJobSkippedEventDetailsInfo);
                }
            }

            return forbiddenToMerge;
        }

        /// <summary>
        /// Plans the deletion of the images the caller names. The cell is only recorded in the
        /// plan; the images are chosen by id, not by the cell bounds.
        /// </summary>
        private CellRollupPlan CreateRemoteDeletePlan(AgentInfoSummary agentInfoSummary, GranularityCell cell, ICollection<string> imageIdsToDelete)
        {
            var chainsToMerge = new List<VolumeImagesChainCollection>();
            var chainsToDelete = new List<VolumeImagesChainCollection>();

            // Only images whose id is in the list are loaded, so every image in
            // orderedVolumeImages is marked for deletion.
            var volumeImages = _rollupHelper.GetAllVolumeImages(agentInfoSummary.Id, x => imageIdsToDelete.Contains(x.Id)).ToList();
            // Newest images come first, and BubbleSort then reorders them by whether the
            // collection built so far already holds an image's previous image.
            var orderedVolumeImages = volumeImages
                .OrderByDescending(x => x.UtcCreatedTimestamp)
                .BubbleSort((vis, vi) => vis.Contains(vi.PreviousImage))
                .ToList();
            var chainsWithinCell = GetChainsToMerge(orderedVolumeImages, imageIdsToDelete);
            var chainsToMergeWithinCell = new List<VolumeImagesChainCollection>();
            var chainsToDeleteWithinCell = new List<VolumeImagesChainCollection>();
            // The unique chains are copied into chainsToDeleteWithinCell, and that list is then
            // passed in the position of the chains to merge.
            _chainsBuilder.CopyUniqueChains(chainsWithinCell, chainsToDeleteWithinCell);
            // The two lists are passed in swapped positions. Chains made entirely of deleted
            // images and ending at a leaf move from chainsToDeleteWithinCell into
            // chainsToMergeWithinCell.
            MoveOmittedChainsFromMergeToDeleteChains(imageIdsToDelete, chainsToDeleteWithinCell, chainsToMergeWithinCell);
            chainsToDeleteWithinCell = RemoveOrphants(chainsToDeleteWithinCell);

            // The plan's merge chains come from chainsToDeleteWithinCell, with single-image chains
            // dropped. Its delete chains come from chainsToMergeWithinCell, with orphans dropped.
            chainsToMerge.AddRange(RemoveChainsWithSingleImage(chainsToDeleteWithinCell));
            chainsToDelete.AddRange(RemoveOrphants(chainsToMergeWithinCell));

            var plan = new CellRollupPlan(agentInfoSummary, cell, volumeImages, chainsToMerge, chainsToDelete, RollupOperation.RemoteDelete);

            plan.TotalBytesToDo = _rollupCellCalculator.GetTotalBytesToDo(plan);
            plan.TotalBytesToShow = plan.TotalBytesToDo;

            return plan;
        }

        /// <summary>
        /// The chains through the images to delete: each starts at an image whose previous image is not to be
        /// deleted and runs through images to delete up to the first image that is not (or a last image).
        /// </summary>
        private static IList<VolumeImagesChainCollection> GetChainsToMerge(IEnumerable<IVolumeImage> orderedVolumeImages, ICollection<string> imageIdsToDelete)
        {
            // Chains start only at the first deleted image of a run. An image whose previous image
            // is also deleted is reached through that earlier image, and starting again there
            // would duplicate its chain.
            var chains = new List<VolumeImagesChainCollection>();
            foreach (var image in orderedVolumeImages)
            {
                if (image.PreviousImage != null && imageIdsToDelete.Contains(image.PreviousImage.Id))
                {
                    continue;
                }

                // The returned bool is not used here. An image that fails the check at the start
                // simply adds no chain.
                TryGetChainsForImage(image, chains, x => imageIdsToDelete.Contains(x.Id));
            }

            return chains;
        }

        /// <summary>
        /// Recursively extends chain through current while current exists, has next images and
        /// passes checkFunc. Example: A and B deleted, then C kept, with A→B→C. From A the chain is
        /// [A]. B qualifies, giving [A,B]. C fails, so C is appended and [A,B,C] is recorded. If B
        /// were a deleted leaf it would fail (no next images), and [A,B] would be recorded.
        /// </summary>
        private static bool TryGetChainsForImage(
            IVolumeImage current,
            IList<VolumeImagesChainCollection> volumeImagesChains,
            Predicate<IVolumeImage> checkFunc,
            VolumeImagesChainCollection chain = null)
        {
            if (current != null && current.NextImages.Any() && checkFunc(current))
            {
                chain = chain ?? new VolumeImagesChainCollection();
                chain.Add(current);

                foreach (var next in current.NextImages)
                {
                    // Each branch gets its own newChain built from chain, so sibling branches
                    // record separate chains sharing the same prefix.
                    var newChain = new VolumeImagesChainCollection(chain);
                    // When the next image cannot continue the chain, it becomes the chain's last
                    // element and the chain is recorded. If it can continue, the deeper call
                    // records it.
                    if (TryGetChainsForImage(next, volumeImagesChains, checkFunc, newChain) == false)
                    {
                        newChain.Add(next);
                        volumeImagesChains.Add(newChain);
                    }
                }

                // true means current was taken into a chain. The caller then records nothing for
                // this branch.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Finds one anchor recovery point per driver volume among the images and returns them
        /// without duplicates. The walk for each volume runs oldest to newest. The first green and
        /// complete point ends it; otherwise the best candidate so far wins.
        /// </summary>
        private ICollection<IRecoveryPoint> GetAnchorRecoveryPoints(ICollection<IVolumeImage> imagesWithinCell)
        {
            _rollupLogger.Debug("=============Start anchor searching=============");
            List<IRecoveryPoint> anchors = new List<IRecoveryPoint>();

            foreach (var volumeImagesGroup in imagesWithinCell.GroupBy(vi => vi.DriverVolumeId))
            {
                var orderedVolumeImages = volumeImagesGroup.OrderBy(vi => vi.UtcCreatedTimestamp);
                var rootVolumeImage = orderedVolumeImages.First();
                IRecoveryPoint acnhorRecoveryPoint = null;
                // The Contains check holds for every image of the group. The loop in practice ends
                // when FirstOrDefault finds no newer image and returns null.
                while (rootVolumeImage != null && imagesWithinCell.Contains(rootVolumeImage))
                {
                    var rootVolumeRecoveryPoint =
                        _recoveryPointsProvider.GetRecoveryPoint(rootVolumeImage.RecoveryPointId, false);

                    if (rootVolumeRecoveryPoint.State.HasFlag(RecoveryPointComponentStates.GreenConsistent) &&
                        rootVolumeRecoveryPoint.IsComplete)
                    {
                        // The first green and complete rp is better that any, so we can break 
                        acnhorRecoveryPoint = rootVolumeRecoveryPoint;
                        _rollupLogger.Debug("Found Green and Complete RP: {0}\r\nNo need to find better.", rootVolumeRecoveryPoint.DisplayName);
                        break;
                    }
                    else
                    {
                        // A null candidate is replaced by the first point seen. Later points
                        // replace it only when GetBetterAnchorCandidate prefers them, so on a tie
                        // the older point stays.
                        acnhorRecoveryPoint = GetBetterAnchorCandidate(acnhorRecoveryPoint, rootVolumeRecoveryPoint);
                    }

                    var lastImageUtcTime = rootVolumeImage.UtcCreatedTimestamp;
                    // The next image is the first one strictly newer than the current one. Images
                    // sharing the current timestamp are skipped.
                    rootVolumeImage =
                        orderedVolumeImages.FirstOrDefault(x => x.UtcCreatedTimestamp > lastImageUtcTime);
                }

                if (acnhorRecoveryPoint != null)
                {
                    _rollupLogger.Debug(
                        "Resulted anchor for volume {0} is {1}",
                        volumeImagesGroup.First().VolumeName,
                        acnhorRecoveryPoint.DisplayName);
                    anchors.Add(acnhorRecoveryPoint);
                }
            }

            _rollupLogger.Debug("Founded anchor Recovery points: {0}", string.Join(" || ", anchors.Select(x => x.DisplayName)));
            _rollupLogger.Debug("=============Finished anchor searching=============");
            // Several volumes can share one recovery point, so Distinct keeps each anchor once.
            var preresult = anchors.Distinct().ToArray();
            return preresult;
        }

        /// <summary>
        /// Compares two points in a fixed order: complete beats incomplete, then green beats not
        /// green, then yellow without red beats the rest, then application consistent beats not.
        /// Any remaining tie keeps first. Example: an incomplete green first against a complete red
        /// second returns second. When first is not null, second is assumed not null.
        /// </summary>
        private IRecoveryPoint GetBetterAnchorCandidate(IRecoveryPoint first, IRecoveryPoint second)
        {
            _rollupLogger.Debug("====Finding better Anchor candidate====");
            if (first == null)
            {
                if (second != null)
                {
                    _rollupLogger.Debug("Better Anchor candidate is {0} because other candidate is NULL", second.DisplayName);
                }

                return second;
            }
            else if (first.IsComplete == false && second.IsComplete)
            {
                _rollupLogger.Debug("Better Anchor candidate is {0} because it is Complete, while {1} is incomplete", second.DisplayName, first.DisplayName);
                return second;
            }
            else if (first.IsComplete && second.IsComplete == false)
            {
                _rollupLogger.Debug("Better Anchor candidate is {0} because it is Complete, while {1} is incomplete", first.DisplayName, second.DisplayName);
                return first;
            }
            else if (first.State.HasFlag(RecoveryPointComponentStates.GreenConsistent) == false
                && second.State.HasFlag(RecoveryPointComponentStates.GreenConsistent))
            {
                _rollupLogger.Debug("Better Anchor candidate is {0} because it is Green, while {1} is not", second.DisplayName, first.DisplayName);
                return second;
            }
            else if (second.State.HasFlag(RecoveryPointComponentStates.YellowPartiallyConsistent) && second.State.HasFlag(RecoveryPointComponentStates.RedCriticalError) == false
                && (first.State.HasFlag(RecoveryPointComponentStates.YellowPartiallyConsistent) == false || first.State.HasFlag(RecoveryPointComponentStates.RedCriticalError)))
            {
                _rollupLogger.Debug("Better Anchor candidate is {0} because it is at least Yellow, while {1} is not", second.DisplayName, first.DisplayName);
                return second;
            }
            else if (first.State.HasFlag(RecoveryPointComponentStates.ApplicationConsistent) == false &&
                     second.State.HasFlag(RecoveryPointComponentStates.ApplicationConsistent))
            {
                _rollupLogger.Debug("Better Anchor candidate is {0} because it is consistent, while {1} is inconsistent", second.DisplayName, first.DisplayName);
                return second;
            }
            else
            {
                _rollupLogger.Debug("Better Anchor candidate remains {0}", first.DisplayName);
                return first;
            }
        }

        /// <summary>
        /// For each leaf image outside the anchors, either queues a delete chain from the leaf back
        /// toward its base, or forbids merging its recovery point. Both chainsToDelete and
        /// forbiddenToMerge are the caller's collections and are changed in place.
        /// </summary>
        private void AddOmittedChainsToDeleteChains(
            ICollection<IVolumeImage> omittedImages,
            ICollection<VolumeImagesChainCollection> chainsToDelete,
            AgentInfoSummary agentInfoSummary,
            ICollection<IVolumeImage> imagesExceptAnchors,
            ICollection<IRecoveryPoint> forbiddenToMerge,
            IList<IVolumeImage> pinned)
        {
            if (!omittedImages.Any())
            {
                return;
            }

            var agentId = agentInfoSummary.Id;
            // Recovery points newer than the newest leaf show which volumes already continue past
            // every leaf.
            DateTime lastImageTime = omittedImages.Max(p => p.UtcCreatedTimestamp);

            // Get drivers which already are into an RP after anchors and these anchors are not included anymore
            var driversIDsGoingAfterLatestOmittedRP = new HashSet<Guid>();
            var recoveryPointsNew = _rollupHelper.GetRecoveryPointsNewerThan(agentId, lastImageTime);
            foreach (var recoveryPoint in recoveryPointsNew)
            {
                var driverIds = recoveryPoint.VolumeImages
                    .Select(vi => vi.DriverVolumeId)
                    .Except(driversIDsGoingAfterLatestOmittedRP);

                driversIDsGoingAfterLatestOmittedRP.AddRange(driverIds.ToList());
            }

            // forbiddenToMerge grows inside this loop. A later leaf of a recovery point forbidden
            // here is therefore skipped by the check below.
            foreach (var omittedImage in omittedImages)
            {
                // the image is omitted outside cell, but if we find the same image that is forbidden to merge, and just have smaller created time, 
                // it means that some other points somewhere is having this image, and this is not good
                if (forbiddenToMerge.Any(x => x.Id == omittedImage.RecoveryPointId))
                {
                    continue;
                }

                // A newer leaf on the same volume also allows deleting this one, even when no
                // newer recovery point exists.
                bool hasNewerImages = omittedImages.Any(v =>
                    v.DriverVolumeId == omittedImage.DriverVolumeId &&
                    v.UtcCreatedTimestamp > omittedImage.UtcCreatedTimestamp);
                if (driversIDsGoingAfterLatestOmittedRP.Contains(omittedImage.DriverVolumeId) || hasNewerImages)
                {
                    // Drivers already have RP (we need just from their latest anchors), so we can delete it
                    VolumeImagesChainCollection deleteChain = new VolumeImagesChainCollection
                        {
                            omittedImage
                        };

                    // Add chain to delete
                    for (var image = omittedImage.PreviousImage;
                        image != null && imagesExceptAnchors.Contains(image) && !pinned.Contains(image);
                        image = image.PreviousImage)
                    {
                        deleteChain.Add(image);
                    }

                    chainsToDelete.Add(deleteChain);
                    _rollupLogger.Debug("Chain {0} is placed to deletion list as omitted chain", string.Join(",\r\n", deleteChain.Select(p => p.VolumeDisplayName).ToArray()));
                }
                else
                {
                    // Drivers don't have any images after outside cell images, so we can't delete it, and forbid merging them 
                    var rp = _recoveryPointsProvider.GetRecoveryPoint(omittedImage.RecoveryPointId, false);
                    forbiddenToMerge.Add(rp);
                    _rollupLogger.Debug("Recovery point {0} is added to not allowed to merge and delete list on the stage of cleaning omitted volumes", rp.DisplayName);
                }
            }
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Get lost, you're annoyiong peace of ... 'code'")]
        private void BuildChainsInCell(bool isAdHocDelete, ICollection<IVolumeImage> imagesWithinCell, IList<IRecoveryPoint> forbiddenToMerge, IList<VolumeImagesChainCollection> chainsToMerge, IList<VolumeImagesChainCollection> chainsToDelete)
        {
            // Outside ad hoc deletes, leaf images of forbidden points are dropped. Images that
            // still have next images stay, because chains can pass through them.
            if (isAdHocDelete == false)
            {
                // ignore images, which can't be merged (already has forbidden to merge recovery points as next images)
                var forbiddenToMergeImages = forbiddenToMerge.SelectMany(rp => rp.VolumeImages).ToArray();
                imagesWithinCell = imagesWithinCell
                    .Where(vi => vi.NextImages.Any() || !forbiddenToMergeImages.Contains(vi))
                    .ToArray();
            }

            // Points whose images here are all pinned are loaded. They are treated like forbidden
            // points for the anchors search and for splitting.
            var pinned = imagesWithinCell.GroupBy(x => x.RecoveryPointId)
                                         .Where(x => x.Any() && x.All(y => y.Header.IsPinned))
                                         .Select(x =>
                                         {
                                             var vimg = x.FirstOrDefault();
                                             return (vimg == null) ? null : _recoveryPointsProvider.GetRecoveryPoint(vimg.RecoveryPointId, false);
                                         })
                                         .ToList();

            // Pinned images stay only when every regular pinned point lies wholly in the cell with
            // all parents and children. Otherwise the images of every pinned point are removed
            // from the candidates.
            if (!ShouldAlowToDeleteForbiddenToMerge(pinned, imagesWithinCell))
            {
                var pinnedImages = pinned.SelectMany(rp => rp.VolumeImages).ToArray();
                imagesWithinCell = imagesWithinCell.Where(vi => !pinnedImages.Contains(vi)).ToArray();
            }

            var imagesOutsideCell = new List<IVolumeImage>();
            var chainsWithinCell = new List<VolumeImagesChainCollection>();

            // search merging chains for images between cell and earliest recovery point outside cell
            IList<IVolumeImage> chilrenImages;
            // The builder also returns, through the out list, the images it reached outside the
            // cell. These are kept for the deletion search.
            IList<VolumeImagesChainCollection> chainsFromChildrenOutsideCell = _chainsBuilder.GetChainsFromChildrenOutsideCell(imagesWithinCell.ToList(), out chilrenImages);
            imagesOutsideCell.AddRange(chilrenImages);
            chainsWithinCell.AddRange(chainsFromChildrenOutsideCell);

            if (isAdHocDelete == false)
            {
                chilrenImages.Clear();
                // search chains only for recovery points outside cell
                IList<VolumeImagesChainCollection> chainsFromAnchors = _chainsBuilder.GetChainsFromAnchors(forbiddenToMerge.Concat(pinned), imagesWithinCell.ToList(), out chilrenImages);
                chainsWithinCell.AddRange(chainsFromAnchors);
                imagesOutsideCell.AddRange(chilrenImages);
            }

            // Chains can reach points outside the starting set whose images are all pinned. Those
            // points are added to pinned before splitting, so no merge crosses them.
            var splittedRecoveryPoints =
                chainsWithinCell
                    .SelectMany(x => x)
                    .GroupBy(x => x.RecoveryPointId)
                    .Where(x => x.Any() && x.All(y => y.Header.IsPinned))
                    .Select(x =>
                    {
                        var vimg = x.FirstOrDefault();
                        return (vimg == null) ? null : _recoveryPointsProvider.GetRecoveryPoint(vimg.RecoveryPointId, false);
                    })
                    .Where(x => !pinned.Contains(x))
                    .ToList();

            pinned.AddRange(splittedRecoveryPoints);

            // Merge chains are split at forbidden and pinned points, and only unique chains are
            // copied out to the caller.
            _chainsBuilder.SplitChains(chainsWithinCell, forbiddenToMerge.Concat(pinned).ToList());

            _chainsBuilder.CopyUniqueChains(chainsWithinCell, chainsToMerge);

            IList<VolumeImagesChainCollection> chainsOnDeletionList;

            // search chains to delete for images within cell
            if (isAdHocDelete)
            {
                // Ad hoc deletes search delete chains over all remaining cell images. Other
                // operations first leave out the images of forbidden points.
                chainsOnDeletionList = _chainsBuilder.GetChainsForCellToDelete(imagesWithinCell, chainsToMerge, imagesOutsideCell);
            }
            else
            {
                var imagesOutsideSplittedRps = imagesWithinCell.Except(forbiddenToMerge.SelectMany(vi => vi.VolumeImages));
                chainsOnDeletionList = _chainsBuilder.GetChainsForCellToDelete(forbiddenToMerge, imagesOutsideSplittedRps, chainsToMerge, imagesOutsideCell);
            }

            // Chains already in the caller's list are taken in before it is cleared. The refill
            // then holds both sets, all split at the forbidden points only.
            chainsOnDeletionList.AddRange(chainsToDelete);
            chainsToDelete.Clear();

            _chainsBuilder.SplitChains(chainsOnDeletionList, forbiddenToMerge);

            chainsToDelete.AddRange(chainsOnDeletionList);
        }

        /// <summary>
        /// Removes every delete chain whose images all appear in some merge chain; an empty chain
        /// is removed as well. Matches are collected first, so the list is not changed while it is
        /// being enumerated.
        /// </summary>
        private static void ResolveChainsWithDuplicatedImages(IList<VolumeImagesChainCollection> chainsToDelete, IList<VolumeImagesChainCollection> chainsToMerge)
        {
            IList<VolumeImagesChainCollection> chainsWithDuplicatedImages = new List<VolumeImagesChainCollection>();

            var mergableImages = chainsToMerge.SelectMany(x => x.Select(vi => vi)).ToList();
            foreach (var chain in chainsToDelete)
            {
                var imageEnumerable = chain.Select(vi => vi);
                var allImagesIsInMergeProcess = imageEnumerable.Except(mergableImages).Any() == false;

                if (allImagesIsInMergeProcess)
                {
                    chainsWithDuplicatedImages.Add(chain);
                }
            }

            foreach (var chain in chainsWithDuplicatedImages)
            {
                chainsToDelete.Remove(chain);
            }
        }

        private static bool ContainsOrphans(IEnumerable<IVolumeImage> imagesWithinCell)
        {
            return imagesWithinCell.Any(vi => vi.IsOrphaned);
        }

        /// <summary>
        /// Drops every chain holding any orphaned image and returns the rest as new chain
        /// collections in a new list.
        /// </summary>
        private static List<VolumeImagesChainCollection> RemoveOrphants(IEnumerable<VolumeImagesChainCollection> chainsWithinCell)
        {
            var chainsWithoutOrphants = chainsWithinCell
                .Where(chain => chain.Any(vi => vi.IsOrphaned) == false)
                .ToList();
            return chainsWithoutOrphants
                .Select(chain => new VolumeImagesChainCollection(chain))
                .ToList();
        }

        /// <summary>
        /// Keeps chains of two or more images, returned as new collections in a new list.
        /// </summary>
        private static List<VolumeImagesChainCollection> RemoveChainsWithSingleImage(IEnumerable<VolumeImagesChainCollection> chainsWithinCell)
        {
            var chainsWithoutOrphants = chainsWithinCell
                .Where(chain => chain.Count >= 2)
                .ToList();

            return chainsWithoutOrphants
                .Select(chain => new VolumeImagesChainCollection(chain))
                .ToList();
        }

        /// <summary>
        /// Moves each chain from chainsToMerge to chainsToDelete when every image is in the id list
        /// and its last image has no next images. The filtered collection equals the chain only
        /// when nothing was filtered out.
        /// </summary>
        private static void MoveOmittedChainsFromMergeToDeleteChains(
            IEnumerable<string> imageIdsToDelete,
            IList<VolumeImagesChainCollection> chainsToMerge,
            ICollection<VolumeImagesChainCollection> chainsToDelete)
        {
            for (var index = 0; index < chainsToMerge.Count; index++)
            {
                var chainToMerge = chainsToMerge[index];
                var imagesForDeleteInChain = new VolumeImagesChainCollection(chainToMerge.Where(x => imageIdsToDelete.Contains(x.Id)));
                if (imagesForDeleteInChain.Any() && chainToMerge.SequenceEqual(imagesForDeleteInChain) && !chainToMerge.Last().NextImages.Any())
                {
                    chainsToDelete.Add(imagesForDeleteInChain);
                    chainsToMerge.RemoveAt(index);
                    // RemoveAt shifts the next chain into this index; stepping back makes sure it
                    // is still checked.
                    index--;
                }
            }
        }

        private static bool IsAdHocDelete(RollupOperation operation)
        {
            return operation == RollupOperation.AdHocDelete ||
                operation == RollupOperation.AdHocChainDelete;
        }

        /// <summary>
        /// A rollup by the retention policy: the forced or nightly one (by VHD method or not) and the one on a replica.
        /// </summary>
        private static bool IsRollup(RollupOperation operation)
        {
            return operation == RollupOperation.Rollup ||
                operation == RollupOperation.Full ||
                operation == RollupOperation.RollupVhdMethodBasedVolumeImages ||
                operation == RollupOperation.RollupAndMergeVhdMethodBasedVolumeImages;
        }

        /// <summary>
        /// Orphans stay in the plan only for AdHocChainDelete.
        /// </summary>
        private static bool IsRemoveOrphantsFromPlan(RollupOperation operation)
        {
            return operation != RollupOperation.AdHocChainDelete;
        }

        #region Logging

        private void LogPlan(
            IVolumeImage[] omittedImages,
            IVolumeImage[] imagesExceptAnchors,
            IEnumerable<IRecoveryPoint> anchorRecoveryPoints,
            IEnumerable<IRecoveryPoint> forbiddenToMerge,
            GranularityCell cell,
            RollupOperation operation,
            AgentInfoSummary agentInfoSummary)
        {
            // When logging is off, nothing else runs, so no display names are gathered.
            if (!_rollupLogger.IsLoggingEnabled)
                return;

            if (omittedImages.Any())
            {
                _rollupLogger.Debug("There are {0} omitted volume images", omittedImages.Count());
            }

            if (imagesExceptAnchors.Any())
            {
                _rollupLogger.Debug("There are {0} volume images within cell except anchor", imagesExceptAnchors.Count());
            }

            _rollupLogger.Debug("{0} for agent '{1}': granularity cell from '{2}' to '{3}' will be rolled up into recovery points  with '{4}'",
                operation,
                agentInfoSummary.NameForLog,
                cell.LowerBound,
                cell.UpperBound,
                anchorRecoveryPoints != null ? string.Join(",", anchorRecoveryPoints.Select(rp => rp.DisplayName)) : string.Empty);

            _rollupLogger.Debug("Recovery points forbidden to merge: {0}", string.Join(", ", forbiddenToMerge.Select(rp => rp.DisplayName)));
        }

        private void LogPlan(List<VolumeImagesChainCollection> chainsToMerge, List<VolumeImagesChainCollection> chainsToDelete, GranularityCell cell)
        {
            if (!_rollupLogger.IsLoggingEnabled)
                return;

            foreach (var item in chainsToMerge)
            {
                _rollupLogger.Debug("Finally, chain {0} is for merge", string.Join("||", item.Select(p => p.DisplayName)));
            }

            foreach (var item in chainsToDelete)
            {
                _rollupLogger.Debug("Finally, chain {0} is for deletion", string.Join("||", item.Select(p => p.DisplayName)));
            }

            _rollupLogger.Debug("=========FINISHED CREATING PLAN FOR CELL FROM {0} TO {1}=========", cell.LowerBound, cell.UpperBound);
        }

        #endregion

        #region Check

        /// <summary>
        /// Returns true only if every regular point in the list has all parents and all children
        /// inside the cell. A seed-drive point takes the result of the first regular point holding
        /// all of its images, and is false if there is none. An empty list gives true.
        /// </summary>
        private bool ShouldAlowToDeleteForbiddenToMerge(IList<IRecoveryPoint> forbiddenToMerge, ICollection<IVolumeImage> imagesInCell)
        {
            var result = new Dictionary<string, bool>();
            foreach (var freezedRegularRp in forbiddenToMerge.Where(x => x.GetSummaryInfo().RepositoryType == RepositoryType.Regular))
            {
                var hasAllParentsInCell = freezedRegularRp.VolumeImages.All(x => HasAllParentsInCell(x, imagesInCell));
                if (!hasAllParentsInCell)
                {
                    result.Add(freezedRegularRp.Id, false);
                    continue;
                }
                var hasAllChildsInCell = freezedRegularRp.VolumeImages.All(x => HasAllChildsInCell(x, imagesInCell));
                if (!hasAllChildsInCell)
                {
                    result.Add(freezedRegularRp.Id, false);
                    continue;
                }

                result.Add(freezedRegularRp.Id, true);
            }

            foreach (var seedDriveRp in forbiddenToMerge.Where(x => x.GetSummaryInfo().RepositoryType == RepositoryType.SeedDrive))
            {
                var regularRp = forbiddenToMerge.FirstOrDefault(
                    x => x.GetSummaryInfo().RepositoryType == RepositoryType.Regular && seedDriveRp.VolumeImages.All(y => x.VolumeImages.Contains(y)));
                if (regularRp == null)
                {
                    result.Add(seedDriveRp.Id, false);
                }
                else
                {
                    result.Add(seedDriveRp.Id, result[regularRp.Id]);
                }
            }

            return result.All(x => x.Value);
        }

        /// <summary>
        /// Walks back from the image until a base image. It is false if the walk hits a missing
        /// previous image or one outside the cell. The image itself is not checked, so a base image
        /// gives true. Example: base B, then I1, then I2: for I2, I1 and B must both be in the
        /// cell.
        /// </summary>
        private static bool HasAllParentsInCell(IVolumeImage image, ICollection<IVolumeImage> imagesInCell)
        {
            var previousImage = image;

            while (!previousImage.IsBaseImage)
            {
                previousImage = previousImage.PreviousImage;
                if (previousImage == null)
                {
                    return false;
                }

                if (!imagesInCell.Contains(previousImage))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The image itself and every image after it, across all branches, must be in the cell; a
        /// leaf in the cell gives true.
        /// </summary>
        private bool HasAllChildsInCell(IVolumeImage image, ICollection<IVolumeImage> imagesInCell)
        {
            if (!imagesInCell.Contains(image))
            {
                return false;
            }

            if (!image.NextImages.Any())
            {
                return true;
            }

            if (image.NextImages.Count() == 1)
            {
                return HasAllChildsInCell(image.NextImages.Single(), imagesInCell);
            }

            var hasAlLChildsInCell = image.NextImages.All(x => HasAllChildsInCell(x, imagesInCell));

            return hasAlLChildsInCell;
        }

        #endregion
    }
}
