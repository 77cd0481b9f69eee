/*
 * Tracks sets of volume image ids that are in use and refuses any new set that shares an id with a
 * registered one, either by throwing or by making the caller wait. Each set is copied into a
 * container with its own Guid, and the returned disposer holds that Guid to release all or part of
 * the set later. Every release retries the queued waiters, and any waiter whose ids no longer
 * overlap is registered and woken. All dictionary and queue access happens under _syncObject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Replay.Logging;
using VolumeImageKey = System.String;
using VolumeImageKeysContainerKey = System.Guid;

namespace Replay.Core.Implementation.GlobalSync
{
    public class UsedVolumeImageIdsRegistry : IUsedVolumeImageIdsRegistry
    {
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly object _syncObject = new object();
        /// <summary>
        /// Keyed by each container's Guid rather than by image id, so finding an overlap means
        /// scanning every registered set.
        /// </summary>
        private readonly Dictionary<VolumeImageKeysContainerKey, VolumeImageIdsContainer>
            _registeredImages = new Dictionary<VolumeImageKeysContainerKey, VolumeImageIdsContainer>();
        /// <summary>
        /// Waiters whose ids overlapped a registered set, kept in arrival order.
        /// </summary>
        private readonly List<Registrator> _deferredRegistrators = new List<Registrator>();

        /// <summary>
        /// Pairs a waiting set with an event that ProcessDeferredRegistrators sets once it has
        /// added the set to _registeredImages.
        /// </summary>
        private class Registrator
        {
            public Registrator(VolumeImageIdsContainer imageIds)
            {
                RegistrationComplete = new ManualResetEventSlim(false);
                VolumeImageIds = imageIds;
            }

            public ManualResetEventSlim RegistrationComplete { get; private set; }
            public VolumeImageIdsContainer VolumeImageIds { get; private set; }
        }
     
        public IUsedVolumeImageIdsDisposer RegisterOrThrow(ICollection<VolumeImageKey> imageIdsToRegister)
        {
            return RegisterOrThrow(new VolumeImageIdsContainer(imageIdsToRegister));
        }

        public IUsedVolumeImageIdsDisposer RegisterOrWait(ICollection<VolumeImageKey> imageIdsToRegister,
            CancellationToken cancellationToken)
        {
            return RegisterOrWait(new VolumeImageIdsContainer(imageIdsToRegister), cancellationToken);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if(disposing)
            {
                // Only reports sets still registered at disposal; it neither clears them nor
                // releases waiters.
                if(_registeredImages.Any())
                {
                    Logger.Error("Used Volume Images Registry contains {0} non-freed image{1}. The image ids, '{2}'. There's probably a leak somewhere.", 
                        _registeredImages.Count, _registeredImages.Count > 1 ? "s" : string.Empty,
                        string.Join(", ", _registeredImages));
                }
            }
        }

        private IUsedVolumeImageIdsDisposer RegisterOrThrow(VolumeImageIdsContainer imageIdsToRegister)
        {
            lock(_syncObject)
            {
                // The overlap check and the add share one lock, so two callers cannot both claim
                // the same id.
                if(!TryRegister(imageIdsToRegister))
                {
                    throw new VolumeImageAlreadyUsedException();
                }
            }

            return new UsedVolumeImageIdsDisposer(this, imageIdsToRegister.Key);
        }

        private IUsedVolumeImageIdsDisposer RegisterOrWait(VolumeImageIdsContainer imageIdsToRegister, 
            CancellationToken cancellationToken)
        {
            Registrator deferredRegistrator = null;

            lock(_syncObject)
            {
                if(!TryRegister(imageIdsToRegister))
                {
                    // Queuing under the same lock as the failed check means an Unregister, which
                    // also takes the lock, cannot run in between and miss this waiter.
                    deferredRegistrator = CreateDeferredRegistrator(imageIdsToRegister);
                }
            }

            // Blocks outside the lock so other threads can unregister and complete this waiter; a
            // null registrator returns at once.
            WaitForRegistrationComplete(deferredRegistrator, cancellationToken);

            return new UsedVolumeImageIdsDisposer(this, imageIdsToRegister.Key);
        }

        private void WaitForRegistrationComplete(Registrator deferredRegistrator, CancellationToken cancellationToken)
        {
            if(deferredRegistrator == null)
            {
                return;
            }

            try
            {
                deferredRegistrator.RegistrationComplete.Wait(cancellationToken);
            }
            catch(Exception)
            {
                // On cancellation or any other failure the waiter leaves the queue.
                lock(_syncObject)
                {
                    _deferredRegistrators.Remove(deferredRegistrator);
                }
                // Its key is also unregistered because ProcessDeferredRegistrators may have added
                // the set just before Wait gave up; removing an absent key changes nothing and
                // still retries the other waiters.
                Unregister(deferredRegistrator.VolumeImageIds.Key);
                throw;
            }
        }

        private void Unregister(Guid key, ICollection<VolumeImageKey> imageIdsToUnregister = null)
        {
            lock(_syncObject)
            {
                if(imageIdsToUnregister == null)
                {
                    _registeredImages.Remove(key);
                }
                else
                {
                    // Partial release keeps the container registered: if A holds {x, y} and B
                    // waits on {y}, releasing {y} leaves A with {x} and lets B register. The
                    // indexer throws KeyNotFoundException if the key is already gone.
                    _registeredImages[key].RemoveAll(imageIdsToUnregister);
                }

                ProcessDeferredRegistrators();
            }
        }

        private Registrator CreateDeferredRegistrator(VolumeImageIdsContainer imageIdsToRegister)
        {
            var result = new Registrator(imageIdsToRegister);
            _deferredRegistrators.Add(result);
            return result;
        }

        private void ProcessDeferredRegistrators()
        {
            // Iterates a snapshot because successful waiters are removed during the loop; a later
            // waiter with no overlap can register while an earlier one is still blocked.
            foreach(var deferredRegistrator in _deferredRegistrators.ToArray())
            {
                if(TryRegister(deferredRegistrator.VolumeImageIds))
                {
                    deferredRegistrator.RegistrationComplete.Set();
                    _deferredRegistrators.Remove(deferredRegistrator);
                }
            }
        }

        private bool TryRegister(VolumeImageIdsContainer imageIdsToRegister)
        {
            bool result = false;

            try
            {
                if(!AreAnyVolumeImageIdsAlreadyRegistered(imageIdsToRegister))
                {
                    _registeredImages.Add(imageIdsToRegister.Key, imageIdsToRegister);
                    result = true;
                }
            }
            catch(Exception)
            {
                // On any exception the container's key is removed before the exception is
                // rethrown.
                _registeredImages.Remove(imageIdsToRegister.Key);
                throw;
            }

            return result;
        }

        private bool AreAnyVolumeImageIdsAlreadyRegistered(VolumeImageIdsContainer imageIdsToRegister)
        {
            // Flattens every registered id and intersects with the request using string equality:
            // registered {"a","b"} and request {"b","c"} share "b", so this returns true; an empty
            // request never overlaps.
            var usedVolumeImageIds = _registeredImages.Values.SelectMany(x => x.VolumeImageIds);
            return usedVolumeImageIds.Intersect(imageIdsToRegister.VolumeImageIds).Any();
        }

        private sealed class VolumeImageIdsContainer
        {
            public VolumeImageIdsContainer(IEnumerable<VolumeImageKey> imageIds)
            {
                Key = Guid.NewGuid();
                // Copies the ids, so later changes to the caller's collection do not affect the
                // registration.
                _containedImageIds = new List<VolumeImageKey>(imageIds);
            }

            public VolumeImageKeysContainerKey Key { get; private set; }
            public IEnumerable<VolumeImageKey> VolumeImageIds { get { return _containedImageIds; } }

            public void RemoveAll(ICollection<VolumeImageKey> imageIdsToRemove)
            {
                _containedImageIds.RemoveAll(imageIdsToRemove.Contains);
            }

            private readonly List<VolumeImageKey> _containedImageIds;
        }

        private sealed class UsedVolumeImageIdsDisposer : IUsedVolumeImageIdsDisposer
        {
            public UsedVolumeImageIdsDisposer(UsedVolumeImageIdsRegistry service, Guid registeredImageIdsKey)
            {
                _registeredImageIdsKey = registeredImageIdsKey;
                _service = service;
            }

            public void Unregister(ICollection<VolumeImageKey> imagesToUnregister)
            {
                _service.Unregister(_registeredImageIdsKey, imagesToUnregister);
            }

            public void Dispose()
            {
                // Nulling _service makes repeated Dispose calls do nothing after the first
                // release.
                if(_service != null)
                {
                    _service.Unregister(_registeredImageIdsKey);
                    _service = null;
                }
            }

            private readonly Guid _registeredImageIdsKey;
            private UsedVolumeImageIdsRegistry _service;
        }
    }
}
