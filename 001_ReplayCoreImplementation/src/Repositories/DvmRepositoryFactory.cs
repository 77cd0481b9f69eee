/*
 * Builds repository objects from a fixed set of services captured once in the constructor. Each
 * Open or Create call makes a new optimization manager from four of those services, then forwards
 * it, the caller's own arguments and the other stored services to the matching static method on
 * DvmRepository. The factory keeps no per-repository state. Repositories it returns share only the
 * injected service instances, never an optimization manager.
 */
using System;
using System.Collections.Generic;

using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.DeferredDelete;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.DeferredDelete.Contracts;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Repositories.FileAbstraction;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
using Replay.Core.Implementation.RecoveryPoints.RepositoryOptimization;

namespace Replay.Core.Implementation.Repositories
{
    /// <summary>
    /// Passes the shared services to DvmRepository.Open and Create, and builds a fresh
    /// RepositoryOptimizationManager for each repository.
    /// </summary>
    public class DvmRepositoryFactory : IDvmRepositoryFactory
    {
        private readonly IDedupeVolumeManager _dedupeVolumeManager;
        private readonly IBufferService _bufferService;
        private readonly IEncryptionKeyService _keyService;
        private readonly IStagingAreaFactory _stagingAreaFactory;
        private readonly IWhiteLabelingService _whiteLabelingService;
        private readonly IRpfsFilesDeletionQueueFactory _deletionQueueFactory;
        private readonly IRepositoryServiceValidationHelper _repositoryServiceValidationHelper;
        /// <summary>
        /// Given both to every optimization manager and to every repository, so all of them see the
        /// same recovery-point provider instance.
        /// </summary>
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly IRepositoryFileSystemObjectFactory _repositoryFileSystemObjectFactory;
        private readonly IFileVersionIndexManagerFactory _fileVersionIndexManagerFactory;
        private readonly IRepositoryCleanerFactory _cleanerFactory;
        private readonly IEventGenerator _eventGenerator;
        /// <summary>
        /// Used only when building optimization managers and never passed to DvmRepository
        /// directly.
        /// </summary>
        private readonly IOptimizationPlanBuilder _optimizationPlanBuilder;
        /// <summary>
        /// Read only by the optimization managers. Repositories get the configuration service
        /// supplied with each Open or Create call instead.
        /// </summary>
        private readonly IConfigurationService _configurationService;
        /// <summary>
        /// Like the plan builder, this reaches repositories only through their optimization
        /// manager.
        /// </summary>
        private readonly IRepositoriesProvider _repositoriesProvider;

        /// <summary>
        /// Dependencies are stored as given and nothing is validated here. A null shows up only
        /// when a repository is opened or created.
        /// </summary>
        public DvmRepositoryFactory(IDedupeVolumeManager dedupeVolumeManager, IBufferService bufferService, IEncryptionKeyService keyService,
            IStagingAreaFactory stagingAreaFactory, IWhiteLabelingService whiteLabelingService, IRpfsFilesDeletionQueueFactory deletionQueueFactory,
            IRepositoryServiceValidationHelper repositoryServiceValidationHelper, IRecoveryPointsProvider recoveryPointsProvider,
            IRepositoryFileSystemObjectFactory repositoryFileSystemObjectFactory, IFileVersionIndexManagerFactory indexManagerFactory,
            IRepositoryCleanerFactory cleanerFactory, IEventGenerator eventGenerator, IOptimizationPlanBuilder optimizationPlanBuilder, IConfigurationService configurationService, IRepositoriesProvider repositoriesProvider)
        {
            _repositoryServiceValidationHelper = repositoryServiceValidationHelper;
            _recoveryPointsProvider = recoveryPointsProvider;
            _repositoryFileSystemObjectFactory = repositoryFileSystemObjectFactory;
            _dedupeVolumeManager = dedupeVolumeManager;
            _stagingAreaFactory = stagingAreaFactory;
            _bufferService = bufferService;
            _keyService = keyService;
            _whiteLabelingService = whiteLabelingService;
            _deletionQueueFactory = deletionQueueFactory;
            // The constructor parameter is named indexManagerFactory, but it fills the
            // file-version index factory field that Open and Create forward.
            _fileVersionIndexManagerFactory = indexManagerFactory;
            _cleanerFactory = cleanerFactory;
            _eventGenerator = eventGenerator;
            _optimizationPlanBuilder = optimizationPlanBuilder;
            _configurationService = configurationService;
            _repositoriesProvider = repositoriesProvider;
        }

        /// <summary>
        /// The optimization manager always uses the configuration service injected into the
        /// factory. The configurationService argument goes only to DvmRepository.Open, so the two
        /// may differ.
        /// </summary>
        public IDvmRepository Open(IConfigurationService configurationService, Guid repositoryId)
        {
            // A new manager is made on every call, so repositories opened one after another never
            // share one. It is built before DvmRepository.Open runs, so if Open throws, this
            // manager is simply not returned.
            var optimizationManager = new RepositoryOptimizationManager(_configurationService, _optimizationPlanBuilder, _recoveryPointsProvider, _repositoriesProvider);

            // Arguments are positional, and several are interfaces of similar role, so the order
            // must match DvmRepository.Open exactly. Here the configuration service comes first
            // and the repository id fifth, which is not the order Create uses below.
            return DvmRepository.Open(configurationService, _dedupeVolumeManager, _bufferService, _keyService, repositoryId, _stagingAreaFactory,
                _repositoryServiceValidationHelper, _whiteLabelingService, _deletionQueueFactory, _recoveryPointsProvider,
                _repositoryFileSystemObjectFactory, _fileVersionIndexManagerFactory, _cleanerFactory, _eventGenerator, optimizationManager);
        }

        /// <summary>
        /// As with Open, the optimization manager uses the factory's configuration service, and the
        /// argument reaches only DvmRepository.Create. deviceId is a byte, so only values 0 to 255
        /// can be passed.
        /// </summary>
        public IDvmRepository Create(Guid repositoryId, IConfigurationService configurationService, byte deviceId,
            RepositorySpecification spec, ICollection<RepositoryFileSpecification> fileSpecifications)
        {
            // Same construction as in Open, from the same four injected services, so managers made
            // here and in Open are configured alike.
            var optimizationManager = new RepositoryOptimizationManager(_configurationService, _optimizationPlanBuilder, _recoveryPointsProvider, _repositoriesProvider);

            // deviceId, spec and fileSpecifications are forwarded without any check or copy, so
            // any validation of them happens only in DvmRepository.Create. The repository id comes
            // first here, before the configuration service, unlike in Open.
            return DvmRepository.Create(repositoryId, configurationService, _dedupeVolumeManager, _bufferService, _keyService, _stagingAreaFactory,
                deviceId, spec, fileSpecifications, _repositoryServiceValidationHelper, _whiteLabelingService, _deletionQueueFactory,
                _recoveryPointsProvider, _repositoryFileSystemObjectFactory, _fileVersionIndexManagerFactory, _cleanerFactory, _eventGenerator, optimizationManager);
        }
    }
}
