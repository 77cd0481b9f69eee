/*
 * Deletes a set of volume images stored in O3E repositories and repairs the parent/child links of
 * the images that survive. Input images are de-duplicated by unique id and ordered newest first,
 * then handled per driver volume. Within each volume the code marks images, relinks survivors
 * around the removed ones, and removes contiguous Scid chains through the device, registry and
 * image storage. Timed steps are recorded in a shared operation dictionary. Progress is reported
 * either as a running image count or as the byte size of each removed chain.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Exceptions;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data.StorageLayerApiTypes;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Logging;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Core.Implementation.O3E.Phantom;
using Replay.Common.O3E.Phantom.Implementation.Internal;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.Phantom
{
    /// <summary>
    /// Deletes the given images when StartDelete runs. When built with a registry service, it also
    /// holds a registry handle that Dispose releases.
    /// </summary>
    public sealed class O3EBasedVolumeImageDeleter : IVolumeImageDeleter
    {
        #region Fields

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IRepositoriesProvider _repositoriesProvider;
        private readonly IEnumerable<IVolumeImage> _volumeImages;
        /// <summary>
        /// Keyed by the Guid from StartOperation. EndOperation removes an entry, so only steps
        /// still in progress stay here.
        /// </summary>
        private readonly IDictionary<Guid, DeletionOperation> _runningOperations = new Dictionary<Guid, DeletionOperation>();

        /// <summary>
        /// Cached once in the constructor. It is the denominator passed to the count-based progress
        /// callback.
        /// </summary>
        private readonly int _volumeImagesCount;

        /// <summary>
        /// Set only by the three-argument constructor when a registry service is given. Dispose
        /// releases it and sets it to null, so later calls do nothing.
        /// </summary>
        private IDisposable _registryLockHandle;
        #endregion

        #region Ctor

        public O3EBasedVolumeImageDeleter(
            IEnumerable<IVolumeImage> volumeImages,
            GlobalSync.IVolatileVolumeImagesRegistryService volatileVolumeImagesRegistryService,
            IRepositoriesProvider repositoriesProvider)
        {
            _repositoriesProvider = repositoriesProvider;

            // WARNING: Heavy change ahead!
            // SCID reuse might causes duplication of the same file twice. The distinct segregates it.
            // Also, I changed the ORDER BY from ID to Creation Date, Because if re-used it rendered identical snapshots
            _volumeImages =
                volumeImages.Distinct(new VolumeImageUniqueIdComparer()).OrderByDescending(x => x.UtcCreatedTimestamp);
            // Registration uses the de-duplicated, ordered sequence, so the registry sees the same
            // images this instance will delete.
            if (volatileVolumeImagesRegistryService != null) _registryLockHandle = volatileVolumeImagesRegistryService.Register(_volumeImages);
            // _volumeImages is a deferred LINQ query. Count() runs the Distinct and
            // OrderByDescending here, and every later enumeration runs them again.
            _volumeImagesCount = _volumeImages.Count();

        }

        /// <summary>
        /// Same as the other constructor, but with no registry registration, so Dispose has nothing
        /// to release.
        /// </summary>
        public O3EBasedVolumeImageDeleter(IEnumerable<IVolumeImage> volumeImages, IRepositoriesProvider repositoriesProvider)
        {
            _repositoriesProvider = repositoriesProvider;
            // WARNING: Heavy change ahead!
            // SCID reuse might causes duplication of the same file twice. The distinct segregates it.
            // Also, I changed the ORDER BY from ID to Creation Date, Because if re-used it rendered identical snapshots
            _volumeImages =
                volumeImages.Distinct(new VolumeImageUniqueIdComparer()).OrderByDescending(x => x.UtcCreatedTimestamp);
            _volumeImagesCount = _volumeImages.Count();
        }

        #endregion

        #region Properties

        public int Count { get { return _volumeImagesCount; } }

        #endregion

        #region Public Methods

        /// <summary>
        /// Runs the whole deletion on a task. If the token is already cancelled, StartNew returns a
        /// cancelled task and DoStartDelete never starts. Progress is reported as (images done,
        /// Count).
        /// </summary>
        public Task StartDelete(CancellationToken cancellationToken, ProgressCallback progressCallback, bool ignoreExceptions = false)
        {
            return Task.Factory.StartNew(() => DoStartDelete(cancellationToken, progressCallback, ignoreExceptions), cancellationToken);
        }

        /// <summary>
        /// Same as the other overload, but progress is reported as the byte size of each removed
        /// chain. A non-null errorHandler receives per-image delete failures instead of them being
        /// thrown.
        /// </summary>
        public Task StartDelete(CancellationToken cancellationToken, Action<ulong> progressCallback, bool ignoreExceptions = false, Action<IVolumeImage, Exception> errorHandler = null)
        {
            return Task.Factory.StartNew(() => DoStartDelete(cancellationToken, progressCallback, ignoreExceptions, errorHandler), cancellationToken);
        }

        public void Dispose()
        {
            if (_registryLockHandle != null)
            {
                _registryLockHandle.Dispose();
                _registryLockHandle = null;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// T is either ProgressCallback or Action&lt;ulong&gt;, and the choice is made by type
        /// tests inside the deletion callback. Any other T means no progress is reported. Each
        /// driver volume group goes through these steps in order: mark, resolve relations, delete
        /// chains, then refresh the surviving children.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "It's not complex!")]
        [SuppressMessage("Microsoft.Maintainability", "CA1505:AvoidUnmantainableCode", Justification = "It's not complex!!")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It's not complex!!!")]
        private void DoStartDelete<T>(CancellationToken cancellationToken, T progressCallback, bool ignoreExceptions = false, Action<IVolumeImage, Exception> errorHandler = null)
        {
            // With no images there is nothing to group, and no operation is started.
            if (!_volumeImages.Any()) return;

            // Prepare
            List<IVolumeImageInternal> deletionCandidates = _volumeImages.Cast<IVolumeImageInternal>().ToList();

            int progress = 0;

            // Images are grouped by DriverVolumeId so that each chain walk and device call stays
            // within one driver volume.
            foreach (List<IVolumeImageInternal> deletionBlockGroup in deletionCandidates.GroupBy(x => x.DriverVolumeId).Select(x => x.ToList()))
            {
                Guid operationGuid = StartOperation(string.Format(CultureInfo.InvariantCulture, "Predeletion actions for range of '{0} snapshots.", deletionBlockGroup.Count));
                if (!deletionBlockGroup.Any())
                {
                    return;
                }

                IVolumeImageInternal previousImage = null;
                var imagesToDelete = new List<IVolumeImageInternal>();
                foreach (IVolumeImageInternal imageInternal in deletionBlockGroup)
                {
                    imageInternal.MarkUncommitted();  // We do not want the image to be read anymore after we started marking it for deletion.
                    // Images flagged as surviving a rollup are still marked uncommitted but are
                    // neither expired nor deleted.
                    if (!((O3EBasedVolumeSnapshot)imageInternal.VolumeSnapshot).IsSurvivedAfterRollup())
                    {
                        ((O3EBasedVolumeSnapshot)imageInternal.VolumeSnapshot).O3ESnapshot.MarkExpired();
                        imagesToDelete.Add(imageInternal);
                    }
                    // This keeps the first image of the group. It is used only to pick the
                    // repository, which assumes the whole group lives in one repository.
                    if (previousImage == null) previousImage = imageInternal;
                }

                // Nothing has been deleted yet when this throws, but the images of this group are
                // already marked uncommitted or expired.
                if (!_repositoriesProvider.O3EPhantomRepositories.ContainsKey(previousImage.RepositoryId)) throw new InvalidOperationException(O3ELocalization.ReasonRepositoryUnmounted);
                // Duplicate Scids are removed here because the chain walk below builds a
                // dictionary keyed by Scid, and ToDictionary throws on duplicate keys.
                List<IVolumeImageInternal> imagesToDeleteLight = imagesToDelete.Distinct(new VolumeImageScidComparer()).ToList();

                var repository = _repositoriesProvider.O3EPhantomRepositories[previousImage.RepositoryId];

                // These are the surviving predecessors of deleted images. For example, with
                // A→B→C→D and B, C deleted, B's previous image A qualifies and C's previous image
                // B does not. The result is [A].
                List<IVolumeImageInternal> initimateChildren = imagesToDelete.Select(x => x.PreviousImage).Where(x => x != null && imagesToDelete.All(y => y.Id != x.Id)).Cast<IVolumeImageInternal>().Distinct(new VolumeImageScidComparer()).ToList();
                List<IVolumeImageInternal> allChildrenToWorkOn = initimateChildren.ToList();
                var tree = new List<IVolumeImageInternal>();
                var childrenDictionary = new Dictionary<IVolumeImageInternal, IList<IVolumeImageInternal>>();

                // If at least one survivor precedes the deleted range, its later survivors are
                // found and relinked to it. Otherwise the survivors after the range become new
                // roots.
                if (initimateChildren.Any())
                {
                    foreach (IVolumeImageInternal internalChildImage in initimateChildren)
                    {
                        var localcChildren = new List<IVolumeImageInternal>();
                        // For A→B→C→D with B and C deleted, this collects [D] as the child to
                        // attach to A.
                        GetAllSurvivedChildren(localcChildren, imagesToDelete, internalChildImage);
                        allChildrenToWorkOn.AddRange(localcChildren);
                        childrenDictionary.Add(internalChildImage, localcChildren);
                    }
                }
                else
                {
                    // No survivor comes before the deleted images, so the direct next images that
                    // are not themselves deleted form the new tree roots.
                    tree = imagesToDelete.SelectMany(x => x.NextImages).Where(x => x != null && imagesToDelete.All(y => y.Id != x.Id)).Cast<IVolumeImageInternal>().Distinct(new VolumeImageScidComparer()).ToList();
                    allChildrenToWorkOn = tree.ToList();
                }



                EndOperation(operationGuid);

                operationGuid = StartOperation(string.Format(CultureInfo.InvariantCulture, "Resolving relations for '{0}' volume images.", allChildrenToWorkOn.Count));

                if (childrenDictionary.Keys.Any())
                {
                    foreach (KeyValuePair<IVolumeImageInternal, IList<IVolumeImageInternal>> parentChild in childrenDictionary)
                    {
                        IVolumeImageInternal parent = parentChild.Key;
                        // The old next links point into the deleted range. They are cleared on
                        // both the Replay side and the O3E side before the survivors are re-added.
                        parent.NextImagesList.Clear();
                        var parentSnapshot = (O3EBasedVolumeSnapshot)parent.VolumeSnapshot;
                        // Here we assume that there is a single continuous (before any next branches) survived sequence of images for now, if sucessfull - we can change our assumption
                        parentSnapshot.O3ESnapshot.ClearNextSnapshotsAccordingToReplay();

                        foreach (IVolumeImageInternal childImage in parentChild.Value)
                        {
                            var internalChildImage = (O3EBasedVolumeSnapshot)childImage.VolumeSnapshot;
                            // Links are rewritten in three places that must agree: the image
                            // object, the O3E snapshot, and the stored header's
                            // PreviousImageNumber.
                            childImage.SetPreviousImage(parent);
                            internalChildImage.O3ESnapshot.SetPreviousSnapshot(parentSnapshot.O3ESnapshot);

                            childImage.UpdateHeader(x => x.ReplayInfo.PreviousImageNumber = parent.EpochNumber);

                            parentSnapshot.O3ESnapshot.AddNextSnapshotAccordingToReplay(internalChildImage.O3ESnapshot);
                        }
                    }
                }
                else
                {
                    // This merge happens only in the simple case: one deleted image with exactly
                    // one surviving next image.
                    if (tree.Count == 1 && imagesToDelete.Count == 1)
                    {
                        // This rolls the main survived bitmap
                        UpdateSnapshotIndividualBitmap((tree.Single().VolumeSnapshot as O3EBasedVolumeSnapshot).O3ESnapshot,
                            (imagesToDelete.Single().VolumeSnapshot as O3EBasedVolumeSnapshot).O3ESnapshot);
                    }

                    // Each root loses its predecessor, and a PreviousImageNumber of 0 is written
                    // to its header.
                    foreach (IVolumeImageInternal leaf in tree)
                    {
                        var internalChildImage = (O3EBasedVolumeSnapshot)leaf.VolumeSnapshot;
                        leaf.ResetPreviousImage();
                        internalChildImage.O3ESnapshot.ResetPreviousSnapshot();
                        leaf.UpdateHeader(x => x.ReplayInfo.PreviousImageNumber = 0);
                    }
                }

                EndOperation(operationGuid);

                // Each pass removes one contiguous chain from imagesToDeleteLight, until the list
                // is empty.
                while (imagesToDeleteLight.Any())
                {
                    // The start of the chain is an image that is a base image or whose previous
                    // image is not being deleted. If no such image exists, the oldest remaining
                    // image is used. For B, C deleted in A→B→C→D, B is chosen because A survives.
                    IVolumeImageInternal copy = imagesToDeleteLight.FirstOrDefault(x => x.IsBaseImage || !imagesToDelete.Contains(x.PreviousImage)) ??
                                                imagesToDeleteLight.OrderBy(x => x.UtcCreatedTimestamp).First();
                    IVolumeImageInternal firstImage = copy;

                    // rollup through chain expirating
                    Dictionary<ulong, IVolumeImageInternal> imagesDictionary =
                        imagesToDeleteLight.ToDictionary(x => ((O3EBasedVolumeSnapshot)x.VolumeSnapshot).O3ESnapshot.Specification.Scid, x => x);

                    var currentChainToRemove = new List<IVolumeImageInternal>();
                    // The walk follows O3E next links while the next Scid is still pending
                    // deletion. For B→C→D with only B and C pending, the chain is [B, C] and copy
                    // ends at C.
                    while (true)
                    {
                        currentChainToRemove.Add(copy);
                        IO3EVolumeSnapshot nextCanadidate = ((O3EBasedVolumeSnapshot)copy.VolumeSnapshot).O3ESnapshot.NextSnapshotAccordingToO3E;
                        if (nextCanadidate == null || !imagesDictionary.ContainsKey(nextCanadidate.Specification.Scid))
                        {
                            break;
                        }

                        copy = imagesDictionary[nextCanadidate.Specification.Scid];
                    }

                    IO3EVolumeSnapshotInternal startSnapshot = ((O3EBasedVolumeSnapshot)firstImage.VolumeSnapshot).O3ESnapshot;
                    IO3EVolumeSnapshotInternal endSnapshot = ((O3EBasedVolumeSnapshot)copy.VolumeSnapshot).O3ESnapshot;

                    // prepare metrics
                    ulong imagesSize = currentChainToRemove.Select(x => x.Size).Sum();
                    int imagesCount = currentChainToRemove.Count;

                    // Remove from registry and data (with available progress)
                    // once done - remove from current processed list.
                    Action<RofsStorageExpireStatus> updateDeletionProgress = x =>
                    {
                        Guid stepGuid = StartOperation(string.Format(CultureInfo.InvariantCulture, "Getting snapshots and headers for range of '{0}' snapshots", imagesCount));

                        IO3EVolumeSnapshotRegistryInternal repostoryRegistry = (IO3EVolumeSnapshotRegistryInternal)repository.VolumeSnapshotRegistry;
                        List<IO3EVolumeSnapshotInternal> snapshots = currentChainToRemove.Select(y => ((O3EBasedVolumeSnapshot)y.VolumeSnapshot).O3ESnapshot).ToList();
                        var headers = snapshots.Select(y => y.ReadVolumeImageHeader()).ToList();
                        var headerLights = snapshots.Select(y => y.ReadVolumeImageHeaderLight()).ToList();

                        EndOperation(stepGuid);
                        stepGuid = StartOperation(string.Format(CultureInfo.InvariantCulture, "Removing range of '{0}' snapshots from registry and cache.", imagesCount));

                        repostoryRegistry.DeleteSnapshotsRange(snapshots.Cast<IO3EVolumeSnapshot>().ToList(), headers, headerLights);

                        EndOperation(stepGuid);
                        stepGuid = StartOperation(String.Format(CultureInfo.InvariantCulture, "Removing range of '{0}' snapshots volume image storage.", imagesCount));

                        // we load images anyway as volume deletion requires for this inner layer it. sorry!
                        foreach (IVolumeImageInternal image in currentChainToRemove)
                        {
                            // Cancellation is checked once per image here. Failures follow
                            // ignoreExceptions and errorHandler as handled in DoStartVolumeDelete.
                            DoStartVolumeDelete(image, cancellationToken, ignoreExceptions, errorHandler);
                        }

                        EndOperation(stepGuid);
                        // Directories are removed only after every image in the chain has gone
                        // through the volume delete.
                        currentChainToRemove.ForEach(y => ((O3EBasedVolumeSnapshot)y.VolumeSnapshot).O3ESnapshot.DeleteDirectory());

                        var concreteCallback = progressCallback as ProgressCallback;
                        var action = progressCallback as Action<ulong>;

                        if (concreteCallback != null)
                        {
                            // progress is the captured local counter, so it accumulates across
                            // chains and groups. For chains of 3 and then 2 out of 5 images, the
                            // callback gets (3,5) and then (5,5).
                            SetProgress(ref progress, concreteCallback, imagesCount);
                        }
                        else if (action != null)
                        {
                            SetProgress(imagesSize, action);
                        }
                    };

                    operationGuid = StartOperation(string.Format(CultureInfo.InvariantCulture, "Actual deletion for range of '{0} snapshots.", currentChainToRemove.Count));
                    IO3EDeviceInternal device = ((IO3EVolumeSnapshotRegistryInternal)repository.VolumeSnapshotRegistry).DefaultDevice;
                    // The device removes files from the chain's start Scid to its end Scid on the
                    // start snapshot's driver volume.
                    device.DeleteSnapshotFiles(startSnapshot.SnapshotIdentifier.VolumeDriverId, startSnapshot.Specification.Scid, endSnapshot.Specification.Scid, updateDeletionProgress);
                    // Except uses default equality, not the Scid comparer.
                    imagesToDeleteLight = imagesToDeleteLight.Except(currentChainToRemove).ToList();

                    EndOperation(operationGuid);
                }

                // This runs after every chain of the group is gone. Surviving children reload
                // their links from O3E and lose the survived-after-rollup flag.
                foreach (IVolumeImageInternal child in allChildrenToWorkOn)
                {
                    if (!child.IsDeleted)
                    {
                        ((O3EBasedVolumeSnapshot)child.VolumeSnapshot).O3ESnapshot.TakeLinkageFromO3E();

                        ((O3EBasedVolumeSnapshot)child.VolumeSnapshot).ResetSurvivedAfterRollup();
                    }
                }
            }
        }

        #region Helpers

        /// <summary>
        /// Records a named step with its local start time. The returned Guid must be passed to
        /// EndOperation to log the step's duration.
        /// </summary>
        private Guid StartOperation(string operationName)
        {
            Guid guid = Guid.NewGuid();
            _runningOperations[guid] = new DeletionOperation() { OperationName = operationName, Started = DateTime.Now };
            return guid;
        }

        /// <summary>
        /// An unknown or already ended id is only logged as an error. It does not throw.
        /// </summary>
        private void EndOperation(Guid id)
        {
            if (!_runningOperations.ContainsKey(id))
            {
                _logger.Error("Operation with id {0} was not registered.", id);
                return;
            }

            DeletionOperation operation = _runningOperations[id];
            TimeSpan operationTime = DateTime.Now - operation.Started;
            _logger.Debug("Operation '{0}' ended and took '{1}'", operation.OperationName, operationTime.ToString());
            _runningOperations.Remove(id);
        }

        /// <summary>
        /// Adds count to the shared counter and reports it against the total computed in the
        /// constructor.
        /// </summary>
        private void SetProgress(ref int progress, ProgressCallback progressCallback, int count)
        {
            if (progressCallback != null)
            {
                Interlocked.Add(ref progress, count);
                progressCallback((ulong)progress, (ulong)_volumeImagesCount);
            }
        }


        /// <summary>
        /// Passes the value through unchanged, so each call reports one chain's bytes rather than a
        /// cumulative total.
        /// </summary>
        private static void SetProgress(ulong progress, Action<ulong> progressCallback)
        {
            if (progressCallback != null)
            {
                progressCallback(progress);
            }
        }

        /// <summary>
        /// ThrowIfCancellationRequested sits outside the try, so cancellation always reaches the
        /// caller even when ignoreExceptions is set.
        /// </summary>
        private static void DoStartVolumeDelete(IVolumeImageInternal volumeImage, CancellationToken cancellationToken, bool ignoreExceptions = false, Action<IVolumeImage, Exception> errorHandler = null)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var timer = new Stopwatch();
                // Integer division gives whole megabytes for the log. For example, 3,500,000 bytes
                // logs as 3MB.
                ulong size = volumeImage.Size / 1024 / 1024;
                string displayName = volumeImage.DisplayName;
                string id = volumeImage.Id;
                timer.Start();

                try
                {
                    volumeImage.Delete(cancellationToken, ignoreExceptions);
                }
                catch (Exception ex)
                {
                    // With a handler, the failure is handed to it and the elapsed time is still
                    // logged. Without one, the failure goes to the outer catch.
                    if (errorHandler != null) errorHandler(volumeImage, ex);
                    else throw;
                }
                timer.Stop();

                _logger.Debug("Volume '{0}' ({1}) with size {2}MB was deleted. Delete time is {3}", displayName, id, size, timer.Elapsed);
            }
            catch (Exception ex)
            {
                // A failure is swallowed and logged only when ignoreExceptions is set and no
                // exception yielded by Flatten is an OperationCanceledException. Every other
                // failure is rethrown.
                if (ignoreExceptions && !ex.Flatten().Any(x => x is OperationCanceledException))
                {
                    _logger.DebugException(ex, "Failed to remove volume image '{0}' internally.", volumeImage.VolumeDisplayName);
                }
                else
                {
                    throw;
                }
            }
        }


        /// <summary>
        /// Collects the first surviving images reachable forward from currentParent, skipping
        /// images that are in imagesToDelete. Contains here uses default equality, not the Scid
        /// comparer.
        /// </summary>
        private static void GetAllSurvivedChildren(
            ICollection<IVolumeImageInternal> children,
            ICollection<IVolumeImageInternal> imagesToDelete,
            IVolumeImageInternal currentParent)
        {
            // A straight run of single next links is followed until a survivor appears, which ends
            // the search. For P→D1→D2→S, only S is added.
            while (currentParent.NextImages.Count() == 1)
            {
                currentParent = (IVolumeImageInternal)currentParent.NextImages.Single();
                if (!imagesToDelete.Contains(currentParent))
                {
                    children.Add(currentParent);
                    return;
                }
            }

            // This is reached at a leaf or at a fork. At a fork, each branch adds its survivor
            // directly or recurses through a deleted one. For P→D1→{S1, D2→S2}, S1 and S2 are
            // added.
            if (!currentParent.NextImages.Any()) return;
            {
                foreach (IVolumeImageInternal image in currentParent.NextImages.Cast<IVolumeImageInternal>())
                {
                    if (!imagesToDelete.Contains(image))
                    {
                        children.Add(image);
                    }
                    else
                        GetAllSurvivedChildren(children, imagesToDelete, image);
                }
            }
        }

        /// <summary>
        /// Builds a new bitmap for the survivor, sized to the larger of the two Count values, for
        /// example 100 when the counts are 100 and 80. The dead bitmap is merged first and the
        /// survivor's own bitmap after it.
        /// </summary>
        private static void UpdateSnapshotIndividualBitmap(IO3EVolumeSnapshotInternal survived, IO3EVolumeSnapshotInternal dead)
        {
            var bitmapList = new List<IBitmap> { survived.GetIndividualBitmap(), dead.GetIndividualBitmap() };
            bitmapList.Reverse();
            ulong count = bitmapList.Max(x => x.Count);
            var newSurvivedBitmap = new SparseBitmap(count);
            foreach (IBitmap bitmap in bitmapList)
            {
                newSurvivedBitmap.Merge(bitmap);
            }

            survived.UpdateIndividualBitmap(newSurvivedBitmap);
        }

        #endregion

        #endregion

        #region Nested Types

        /// <summary>
        /// Holds the name and local start time of one step for the debug timing log.
        /// </summary>
        private class DeletionOperation
        {
            #region Properties

            public string OperationName { get; set; }

            public DateTime Started { get; set; }

            #endregion
        }

        /// <summary>
        /// Two images are equal when their ReallyUniqueId matches. A null argument is never equal
        /// to anything, including another null.
        /// </summary>
        private class VolumeImageUniqueIdComparer : IEqualityComparer<IVolumeImage>
        {
            #region IEqualityComparer<IVolumeImage> Members

            public bool Equals(IVolumeImage x, IVolumeImage y)
            {
                if (x == null || y == null) return false;
                if (x == y) return true;

                return x.ReallyUniqueId == y.ReallyUniqueId;
            }

            public int GetHashCode(IVolumeImage y)
            {
                return y.ReallyUniqueId.GetHashCode();
            }

            #endregion
        }

        /// <summary>
        /// Two images are equal when their O3E snapshots share a Scid. The hard casts require every
        /// image to be backed by an O3EBasedVolumeSnapshot.
        /// </summary>
        private class VolumeImageScidComparer : IEqualityComparer<IVolumeImageInternal>
        {
            #region IEqualityComparer<IVolumeImage> Members

            public bool Equals(IVolumeImageInternal x, IVolumeImageInternal y)
            {
                if (x == null || y == null) return false;
                if (x == y) return true;

                return ((O3EBasedVolumeSnapshot)x.VolumeSnapshot).O3ESnapshot.Specification.Scid == ((O3EBasedVolumeSnapshot)y.VolumeSnapshot).O3ESnapshot.Specification.Scid;
            }

            public int GetHashCode(IVolumeImageInternal x)
            {
                return ((O3EBasedVolumeSnapshot)x.VolumeSnapshot).O3ESnapshot.Specification.Scid.GetHashCode();
            }

            #endregion
        }
        #endregion
    }
}
