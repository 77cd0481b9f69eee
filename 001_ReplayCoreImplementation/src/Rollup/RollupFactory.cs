/*
 * Builds the objects that roll up one cell: a planner, an executor and a calculator of the work in
 * bytes, all from a single set of injected services. The services are only held and handed on, so
 * calls share no changing state and may come in any order, and each call returns a new object.
 */
namespace Replay.Core.Implementation.Rollup
{
    using Replay.Core.Contracts.Events;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
    using Replay.Core.Contracts.Repositories;
    using Replay.Core.Contracts.Rollup;
    using Replay.Core.Implementation.GlobalSync;
    using Replay.Core.Implementation.RecoveryPoints;
    using Replay.Core.Implementation.RecoveryPoints.Checks;

    /// <summary>
    /// Creates the planner, the executor and the calculator of the rollup of a cell. Each executor keeps the state of
    /// the cell it rolls up, so each call gives a new one.
    /// </summary>
    public class RollupFactory : IRollupFactory
    {
        /// <summary>
        /// Each field is passed on unchanged to the objects built below. The planner uses the
        /// storage, chains builder, helper, logger and event generator. The executor uses the
        /// storage, merger, checker, services, logger, repositories and deleter factory.
        /// </summary>
        private readonly IRecoveryPointsStorage _recoveryPointsStorage;
        private readonly IVolumeImagesMerger _volumeImagesMerger;
        private readonly IVolumeImageChecker _volumeImageChecker;
        private readonly IRollupService _rollupService;
        private readonly IVolatileVolumeImagesRegistryService _volatileVolumeImagesRegistryService;
        private readonly IRollupLogger _rollupLogger;
        private readonly IRepositoriesProvider _repositoriesProvider;
        private readonly IVolumeImageDeleterFactory _volumeImageDeleterFactory;
        private readonly IVolumeImagesChainsBuilder _chainsBuilder;
        private readonly IRollupHelper _rollupHelper;
        private readonly IEventGenerator _eventGenerator;

        public RollupFactory(
            IRecoveryPointsStorage recoveryPointsStorage,
            IVolumeImagesMerger volumeImagesMerger,
            IVolumeImageChecker volumeImageChecker,
            IRollupService rollupService,
            IVolatileVolumeImagesRegistryService volatileVolumeImagesRegistryService,
            IRollupLogger rollupLogger,
            IRepositoriesProvider repositoriesProvider,
            IVolumeImageDeleterFactory volumeImageDeleterFactory,
            IVolumeImagesChainsBuilder chainsBuilder,
            IRollupHelper rollupHelper,
            IEventGenerator eventGenerator)
        {
            _recoveryPointsStorage = recoveryPointsStorage;
            _volumeImagesMerger = volumeImagesMerger;
            _volumeImageChecker = volumeImageChecker;
            _rollupService = rollupService;
            _volatileVolumeImagesRegistryService = volatileVolumeImagesRegistryService;
            _rollupLogger = rollupLogger;
            _repositoriesProvider = repositoriesProvider;
            _volumeImageDeleterFactory = volumeImageDeleterFactory;
            _chainsBuilder = chainsBuilder;
            _rollupHelper = rollupHelper;
            _eventGenerator = eventGenerator;
        }

        public ICellRollupPlanner CreatePlanner()
        {
            // The calculator keeps only the rollup helper and no per-cell state, so a new one per
            // planner behaves like a shared one.
            return new CellRollupPlanner(_chainsBuilder, CreateCalculator(), _rollupHelper, _rollupLogger, _recoveryPointsStorage, _eventGenerator);
        }

        public ICellRollupExecutor CreateExecutor()
        {
            // The executor is built without the chains builder, the rollup helper or the event
            // generator; only the planner receives those.
            return new CellRollupExecutor(
                _recoveryPointsStorage,
                _volumeImagesMerger,
                _volumeImageChecker,
                _rollupService,
                _volatileVolumeImagesRegistryService,
                _rollupLogger,
                _repositoriesProvider,
                _volumeImageDeleterFactory);
        }

        public IRollupCellCalculator CreateCalculator()
        {
            // Uses the same helper as the planner's own calculator, so sizes estimated outside the
            // planner match the planner's.
            return new RollupCellCalculator(_rollupHelper);
        }
    }
}
