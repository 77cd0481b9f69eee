/*
 * Process-wide set of nine resettable counters that count loaded volume image headers, light
 * headers and snapshot specifications, each split by source: cache, O3E or memory. The single
 * instance is built eagerly in a static field and reached through Instance, and ResetAll calls
 * Reset on each of the nine counters.
 */
using Replay.Logging;

namespace Replay.Core.Implementation.O3E
{
    public class O3EPerformanceCounters
    {
        /// <summary>
        /// Built by the static initializer before first use, so Instance never returns null.
        /// </summary>
        private static readonly O3EPerformanceCounters _instance = new O3EPerformanceCounters();

        /// <summary>
        /// Private, so the only instance is the one in _instance; each counter is named after its
        /// property, uses the unit "item" and is flagged CanBeReset.
        /// </summary>
        private O3EPerformanceCounters()
        {
            LoadedVolumeImageHeaderFromCacheCounter = new PerformanceCounter("LoadedVolumeImageHeaderFromCacheCounter", "item", CounterFlags.CanBeReset);
            LoadedVolumeImageHeaderFromO3ECounter = new PerformanceCounter("LoadedVolumeImageHeaderFromO3ECounter", "item", CounterFlags.CanBeReset);
            LoadedVolumeImageHeaderFromMemoryCounter = new PerformanceCounter("LoadedVolumeImageHeaderFromMemoryCounter", "item", CounterFlags.CanBeReset);

            LoadedVolumeImageHeaderLightFromCacheCounter = new PerformanceCounter("LoadedVolumeImageHeaderLightFromCacheCounter", "item", CounterFlags.CanBeReset);
            LoadedVolumeImageHeaderLightFromO3ECounter = new PerformanceCounter("LoadedVolumeImageHeaderLightFromO3ECounter", "item", CounterFlags.CanBeReset);
            LoadedVolumeImageHeaderLightFromMemoryCounter = new PerformanceCounter("LoadedVolumeImageHeaderLightFromMemoryCounter", "item", CounterFlags.CanBeReset);

            LoadedVolumeSnapshotSpecificationFromCacheCounter = new PerformanceCounter("LoadedVolumeSnapshotSpecificationFromCacheCounter", "item", CounterFlags.CanBeReset);
            LoadedVolumeSnapshotSpecificationFromO3ECounter = new PerformanceCounter("LoadedVolumeSnapshotSpecificationFromO3ECounter", "item", CounterFlags.CanBeReset);
            LoadedVolumeSnapshotSpecificationFromMemoryCounter = new PerformanceCounter("LoadedVolumeSnapshotSpecificationFromMemoryCounter", "item", CounterFlags.CanBeReset);
        }


        public static O3EPerformanceCounters Instance { get { return _instance; } }

        /// <summary>
        /// Setters are private, so the counter objects are fixed after construction and callers
        /// cannot swap them.
        /// </summary>
        public IPerformanceCounter LoadedVolumeImageHeaderFromCacheCounter
        {
            get;
            private set;
        }

        public IPerformanceCounter LoadedVolumeImageHeaderFromO3ECounter
        {
            get;
            private set;
        }

        public IPerformanceCounter LoadedVolumeImageHeaderFromMemoryCounter
        {
            get;
            private set;
        }

        public IPerformanceCounter LoadedVolumeImageHeaderLightFromCacheCounter
        {
            get;
            private set;
        }

        public IPerformanceCounter LoadedVolumeImageHeaderLightFromO3ECounter
        {
            get;
            private set;
        }

        public IPerformanceCounter LoadedVolumeImageHeaderLightFromMemoryCounter
        {
            get;
            private set;
        }

        public IPerformanceCounter LoadedVolumeSnapshotSpecificationFromCacheCounter
        {
            get;
            private set;
        }

        public IPerformanceCounter LoadedVolumeSnapshotSpecificationFromO3ECounter
        {
            get;
            private set;
        }

        public IPerformanceCounter LoadedVolumeSnapshotSpecificationFromMemoryCounter
        {
            get;
            private set;
        }

        /// <summary>
        /// Resets the nine counters one after another; a counter added to the class also has to be
        /// added here to be reset.
        /// </summary>
        public void ResetAll()
        {
            LoadedVolumeImageHeaderFromCacheCounter.Reset();
            LoadedVolumeImageHeaderFromO3ECounter.Reset();
            LoadedVolumeImageHeaderFromMemoryCounter.Reset();
            LoadedVolumeImageHeaderLightFromCacheCounter.Reset();
            LoadedVolumeImageHeaderLightFromO3ECounter.Reset();
            LoadedVolumeImageHeaderLightFromMemoryCounter.Reset();
            LoadedVolumeSnapshotSpecificationFromCacheCounter.Reset();
            LoadedVolumeSnapshotSpecificationFromO3ECounter.Reset();
            LoadedVolumeSnapshotSpecificationFromMemoryCounter.Reset();
        }
    }
}
