using Replay.Logging;

namespace Replay.Core.Implementation.O3E.Phantom
{
    public class O3EPerformanceCounters
    {
        /// <summary>
        /// Built once by the type initializer, so every caller shares the same nine counters.
        /// </summary>
        private static readonly O3EPerformanceCounters _instance = new O3EPerformanceCounters();

        /// <summary>
        /// Private so that Instance is the only way to reach the counters. This constructor is the
        /// only place that assigns them, so they are never null after construction and ResetAll
        /// needs no null checks.
        /// </summary>
        private O3EPerformanceCounters()
        {
            // Each counter is named with nameof its own property, so renaming a property also
            // renames the counter it reports under. All nine count in "item" units.
            LoadedVolumeImageHeaderFromCacheCounter = new Replay.Logging.PerformanceCounter(nameof(LoadedVolumeImageHeaderFromCacheCounter), "item", CounterFlags.ALL);
            LoadedVolumeImageHeaderFromO3ECounter = new Replay.Logging.PerformanceCounter(nameof(LoadedVolumeImageHeaderFromO3ECounter), "item", CounterFlags.ALL);
            LoadedVolumeImageHeaderFromMemoryCounter = new Replay.Logging.PerformanceCounter(nameof(LoadedVolumeImageHeaderFromMemoryCounter), "item", CounterFlags.ALL);
            LoadedVolumeImageHeaderLightFromCacheCounter = new Replay.Logging.PerformanceCounter(nameof(LoadedVolumeImageHeaderLightFromCacheCounter), "item", CounterFlags.ALL);
            LoadedVolumeImageHeaderLightFromO3ECounter = new Replay.Logging.PerformanceCounter(nameof(LoadedVolumeImageHeaderLightFromO3ECounter), "item", CounterFlags.ALL);
            LoadedVolumeImageHeaderLightFromMemoryCounter = new Replay.Logging.PerformanceCounter(nameof(LoadedVolumeImageHeaderLightFromMemoryCounter), "item", CounterFlags.ALL);
            LoadedVolumeSnapshotSpecificationFromCacheCounter = new Replay.Logging.PerformanceCounter(nameof(LoadedVolumeSnapshotSpecificationFromCacheCounter), "item", CounterFlags.ALL);
            LoadedVolumeSnapshotSpecificationFromO3ECounter = new Replay.Logging.PerformanceCounter(nameof(LoadedVolumeSnapshotSpecificationFromO3ECounter), "item", CounterFlags.ALL);
            LoadedVolumeSnapshotSpecificationFromMemoryCounter = new Replay.Logging.PerformanceCounter(nameof(LoadedVolumeSnapshotSpecificationFromMemoryCounter), "item", CounterFlags.ALL);
        }

        /// <summary>
        /// Always returns the same instance.
        /// </summary>
        public static O3EPerformanceCounters Instance { get { return _instance; } }


        /// <summary>
        /// Image header has been obtained from cache protocol.
        /// </summary>
        public IPerformanceCounter LoadedVolumeImageHeaderFromCacheCounter { get; private set; }

        /// <summary>
        /// Image header has been obtained from O3E backend.
        /// </summary>
        public IPerformanceCounter LoadedVolumeImageHeaderFromO3ECounter { get; private set; }

        /// <summary>
        /// Image header has been obtained from in-memory O3E cache.
        /// </summary>
        public IPerformanceCounter LoadedVolumeImageHeaderFromMemoryCounter { get; private set; }

        /// <summary>
        /// Image header light has been obtained from cache protocol.
        /// </summary>
        public IPerformanceCounter LoadedVolumeImageHeaderLightFromCacheCounter { get; private set; }

        /// <summary>
        /// Image header light has been obtained from O3E backend.
        /// </summary>
        public IPerformanceCounter LoadedVolumeImageHeaderLightFromO3ECounter { get; private set; }

        /// <summary>
        /// Image header light has been obtained from in-memory O3E cache.
        /// </summary>
        public IPerformanceCounter LoadedVolumeImageHeaderLightFromMemoryCounter { get; private set; }

        /// <summary>
        /// Snapshot specification has been obtained from cache protocol.
        /// </summary>
        public IPerformanceCounter LoadedVolumeSnapshotSpecificationFromCacheCounter { get; private set; }

        /// <summary>
        /// Snapshot specification has been obtained from O3E backend.
        /// </summary>
        public IPerformanceCounter LoadedVolumeSnapshotSpecificationFromO3ECounter { get; private set; }

        /// <summary>
        /// Snapshot specification has been obtained from in-memory O3E cache.
        /// </summary>
        public IPerformanceCounter LoadedVolumeSnapshotSpecificationFromMemoryCounter { get; private set; }

        /// <summary>
        /// Resets the nine counters one after another without a lock, so they are not cleared as a
        /// single step. A counter added to this class must also be reset here, or it will keep its
        /// count across ResetAll.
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
