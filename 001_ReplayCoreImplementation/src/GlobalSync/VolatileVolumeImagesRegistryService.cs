/*
 * Holds buckets of volume images that are marked volatile, so callers can filter those images,
 * their recovery points or their ids out of other work. Each Register call stores one bucket under
 * a new Guid and returns a disposer that removes it. A CountdownEvent counts open registration
 * scopes, and each Exclude method blocks on it, so filtering waits until every registration in
 * progress has stored its bucket. Disposal logs any leftover buckets and releases waiters by
 * forcing the count to zero.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Logging;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.GlobalSync
{
    public class VolatileVolumeImagesRegistryService : BaseService, IVolatileVolumeImagesRegistryService
    {
        public VolatileVolumeImagesRegistryService(IRecoveryPointsProvider recoveryPointsProvider)
        {
            _recoveryPointsProvider = recoveryPointsProvider;
            _allVolumes = new ConcurrentDictionary<Guid, IEnumerable<VolumeImageBasicInfo>>();
            // A count of zero counts as signalled, so Exclude calls do not block until some scope
            // is entered.
            _counter = new CountdownEvent(0);
        }

        public IDisposable EnterRegistrationScope()
        {
            return new VolumeScopeDisposer(_counter);
        }

        public IDisposable Register(IEnumerable<IVolumeImage> volumeImages)
        {
            // The scope stays open until the bucket is stored, which keeps concurrent Exclude
            // calls waiting for it.
            using (EnterRegistrationScope())
            {
                var setId = Guid.NewGuid();
                var regVolumes = new List<VolumeImageBasicInfo>();

                // Cast throws InvalidCastException for any image that is not an
                // IVolumeImageInternal.
                foreach (IVolumeImageInternal volumeImage in volumeImages.Cast<IVolumeImageInternal>())
                {
                    var recoveryPoint = volumeImage.RecoveryPointId == null
                        ? null
                        : _recoveryPointsProvider.GetRecoveryPoint(volumeImage.RecoveryPointId, false);
                    if (volumeImage.RecoveryPointId != null && recoveryPoint != null)
                    {
                        // Builds a fresh snapshot of the image's recovery point so the registered
                        // entry can point back to the recovery point id.
                        var recoveryPointInfo = new RecoveryPointBasicInfo(recoveryPoint);
                        if (recoveryPointInfo.VolumeImages.All(x => x.Id != volumeImage.Id))
                        {
                            // An image the recovery point does not list is appended to the
                            // snapshot, carrying its NameForLog as display name.
                            var volumeImageInfo = new VolumeImageBasicInfo(volumeImage, recoveryPointInfo)
                            {
                                DisplayName = volumeImage.NameForLog
                            };
                            recoveryPointInfo.VolumeImages.Add(volumeImageInfo);
                        }
                        // Entries taken from the recovery point's own list have no DisplayName, so
                        // they show as empty in the debug log.
                        regVolumes.Add(recoveryPointInfo.VolumeImages.First(x => x.Id == volumeImage.Id));
                    }
                    else
                    {
                        // Images with no recovery point id, or whose recovery point is not found,
                        // are registered with no recovery point link.
                        var volumeImageInfo = new VolumeImageBasicInfo(volumeImage)
                        {
                            DisplayName = volumeImage.NameForLog
                        };
                        regVolumes.Add(volumeImageInfo);
                    }
                }

                // Names are sorted and then de-duplicated, so the logged list is ordered and has
                // no repeats.
                Logger.Debug("Set id: {0}. {1} volatile volumes are registered '{2}'", 
                    setId, regVolumes.Count, string.Join(", ",regVolumes.Select(x => x.DisplayName).OrderBy(x => x).Distinct()));
                // Stored before the scope is disposed, so waiters released by the count see this
                // bucket.
                _allVolumes[setId] = regVolumes;

                return new VolumeImagesBucketDisposer(this, setId);
            }
        }

        public IDisposable Register(IEnumerable<IRecoveryPoint> recoveryPoints)
        {
            return Register(recoveryPoints.SelectMany(x => x.VolumeImages));
        }

        public IEnumerable<IVolumeImage> ExcludeRegistered(IEnumerable<IVolumeImage> volumeImages)
        {
            WaitRegistrationComplete();

            // The query is deferred: the buckets are read when the caller enumerates the result,
            // not when this method returns.
            var registeredIds = _allVolumes.SelectMany(x => x.Value).Select(x => x.Id);
            var query =
                from volumeImage in volumeImages
                join dId in registeredIds on volumeImage.Id equals dId
                select volumeImage;

            // Except also removes duplicates from the input, judged by IVolumeImage's default
            // equality.
            return volumeImages.Except(query);
        }

        public IEnumerable<IRecoveryPoint> ExcludeRegistered(IEnumerable<IRecoveryPoint> recoveryPoints)
        {
            WaitRegistrationComplete();

            // Only images registered with a recovery point link count, and one such image is
            // enough to exclude its whole recovery point.
            var registeredIds = _allVolumes.SelectMany(x => x.Value.Where(img => img.RecoveryPoint != null)
                .Select(img => img.RecoveryPoint.Id));
            var query =
                from rp in recoveryPoints
                join regId in registeredIds on rp.Id equals regId
                select rp;

            return recoveryPoints.Except(query);
        }

        public IEnumerable<string> ExcludeRegisteredVolumes(IEnumerable<string> volumeImageIds)
        {
            WaitRegistrationComplete();
            return volumeImageIds.Except(_allVolumes.SelectMany(rec => rec.Value.Select(img => img.Id)));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_allVolumes.Any())
                {
                    Logger.Error(
                        "Volatile Volume Images Registry contains {0} non-freed bucket{1}. The bucket id{1}: '{2}'. There's probably a leak somewhere",
                        _allVolumes.Count, _allVolumes.Count > 1 ? "s" : string.Empty, string.Join(", ", _allVolumes.Keys));
                }

                if (_counter != null)
                {
                    // Forcing the count to zero releases any thread blocked in
                    // WaitRegistrationComplete before the event is disposed.
                    _counter.Reset(0);
                    _counter.Dispose();
                    _counter = null;
                }
            }

            base.Dispose(disposing);
        }

        private void WaitRegistrationComplete()
        {
            if (_counter != null)
            {
                try
                {
                    // An ObjectDisposedException from a concurrent dispose is swallowed, so the
                    // wait simply ends.
                    _counter.Wait();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        private void Unregister(Guid bucketId)
        {
            IEnumerable<VolumeImageBasicInfo> removedValue;
            var wasRemoved =  _allVolumes.TryRemove(bucketId, out removedValue);
            if (!wasRemoved)
            {
                Logger.Error("Volatile Volume Images Registry Service 'Try Remove' failed. This may be due to coding or hardware error.");
            }

            // Reuses the stored list when it already is one, avoiding a copy just to count and log
            // it.
            var removedVolumeList = removedValue as IList<VolumeImageBasicInfo> ?? removedValue.ToList();
            Logger.Debug("Set id: {0}. {1} volatile volumes are unregistered '{2}'", bucketId, removedVolumeList.Count(), 
                string.Join(", ", removedVolumeList.Select(x => x.DisplayName).OrderBy(x => x).Distinct()));
            
        }

        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly ConcurrentDictionary<Guid, IEnumerable<VolumeImageBasicInfo>> _allVolumes;
        private CountdownEvent _counter;
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private sealed class VolumeImagesBucketDisposer : IDisposable
        {
            public VolumeImagesBucketDisposer(VolatileVolumeImagesRegistryService service, Guid id)
            {
                _id = id;
                _service = service;
            }

            public void Dispose()
            {
                if (_service != null)
                {
                    _service.Unregister(_id);
                    _service = null;
                }
            }

            private readonly Guid _id;
            private VolatileVolumeImagesRegistryService _service;
        }

        private sealed class VolumeScopeDisposer : IDisposable
        {
            public VolumeScopeDisposer(CountdownEvent counter)
            {
                _counter = counter;
                lock (_classLock)
                {
                    // TryAddCount fails once the count has reached zero, because the event is then
                    // set, so Reset(1) starts a new period that blocks waiters again.
                    if (!_counter.TryAddCount(1))
                    {
                        // The static lock makes two scopes entering at zero take turns: the first
                        // resets to 1 and the second adds to reach 2, so no count is lost.
                        _counter.Reset(1);
                    }
                }
            }

            public void Dispose()
            {
                // Each scope must be disposed once; the last Signal brings the count to zero and
                // wakes the waiters.
                _counter.Signal();
            }

            private static readonly object _classLock = new object();
            private readonly CountdownEvent _counter;
        }
    }
}
