/*
 * Builds agent migration workers. The five services given to the constructor are kept for the
 * factory's lifetime. On each CreateMigrationWorker call they are combined with that call's
 * progress info, configuration, target repository, progress callback and boundary date to
 * construct a new AgentMigrationWorker.
 */
using System;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.Migration;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.O3E.Phantom.Migration
{
    /// <summary>
    /// Create Agent migration workers.
    /// </summary>
    public class AgentMigrationWorkerFactory : IAgentMigrationWorkerFactory
    {
        /// <summary>
        /// Shared services, stored exactly as passed in and handed unchanged to every worker this
        /// factory creates. The constructor does no null checks on them.
        /// </summary>
        private readonly IBufferService _bufferService;
        private readonly IConfigurationService _configurationService;
        private readonly IRecoveryPointsStorage _recoveryPointsStorage;
        private readonly IVolumeImageFactory _volumeImageFactory;
        private readonly IEventGenerator _eventGenerator;

        /// <summary>
        /// Create <see cref="IAgentMigrationWorkerFactory"/>.
        /// </summary>
        /// <param name="bufferService"><see cref="IBufferService"/></param>
        /// <param name="configurationService"><see cref="IConfigurationService"/></param>
        /// <param name="recoveryPointsStorage"><see cref="IRecoveryPointsStorage"/></param>
        /// <param name="volumeImageFactory"><see cref="IVolumeImageFactory"/></param>
        /// <param name="eventGenerator"><see cref="IEventGenerator"/></param>
        public AgentMigrationWorkerFactory(IBufferService bufferService, IConfigurationService configurationService,
                                           IRecoveryPointsStorage recoveryPointsStorage,
                                           IVolumeImageFactory volumeImageFactory, IEventGenerator eventGenerator)
        {
            _bufferService = bufferService;
            _configurationService = configurationService;
            _recoveryPointsStorage = recoveryPointsStorage;
            _volumeImageFactory = volumeImageFactory;
            _eventGenerator = eventGenerator;
        }

        /// <inheritdoc />
        public IAgentMigrationWorker CreateMigrationWorker(AgentMigrationProgressInfo agentMigrationProgressInfo,
                                                           MigrationConfiguration migrationConfiguration,
                                                           IO3ERepository targetRepository, Action<ulong> progress, DateTime boundaryDate)
        {
            // A new worker is built on every call. Two calls with the same progress info therefore
            // give two independent workers that share only the injected services and the objects
            // passed in.
            var agentMigrationWorker = new AgentMigrationWorker(agentMigrationProgressInfo, migrationConfiguration, _recoveryPointsStorage, _configurationService, _volumeImageFactory, targetRepository, _eventGenerator, _bufferService, progress, boundaryDate);

            return agentMigrationWorker;
        }
    }
}
