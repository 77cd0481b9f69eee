/*
 * Builds BackupRepository instances that all share the services injected into this factory. Only
 * the configuration and id passed to Create differ between repositories, and each call returns a
 * new, unmounted instance.
 */
using System;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Implementation.Backup;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.BackupStorage
{
    public class BackupRepositoryFactory : IBackupRepositoryFactory
    {
        private readonly IBackupHelper _backupHelper;
        private readonly IBackupSnapshotRegistryFactory _backupSnapshotRegistryFactory;
        private readonly IBufferService _bufferService;
        private readonly IEventGenerator _eventGenerator;
        private readonly ICloudService _cloudService;
        private readonly IConfigurationService _configurationService;
        private readonly IAgentsStorage _agentsStorage;

        public BackupRepositoryFactory(
            IBackupHelper backupHelper,
            IBackupSnapshotRegistryFactory backupSnapshotRegistryFactory,
            IBufferService bufferService,
            IEventGenerator eventGenerator,
            ICloudService cloudService,
            IConfigurationService configurationService,
            IAgentsStorage agentsStorage)
        {
            _backupSnapshotRegistryFactory = backupSnapshotRegistryFactory;
            _backupHelper = backupHelper;
            _bufferService = bufferService;
            _eventGenerator = eventGenerator;
            _cloudService = cloudService;
            _configurationService = configurationService;
            _agentsStorage = agentsStorage;
        }

        /// <summary>
        /// Hands the caller's id straight through. That id becomes the repository's Id and part of
        /// every derived agent id it creates.
        /// </summary>
        public IBackupRepository Create(BackupRepositoryConfiguration configuration, Guid id)
        {
            return new BackupRepository(_backupHelper, _backupSnapshotRegistryFactory, _bufferService, _eventGenerator,
                _cloudService, _configurationService, configuration, id, _agentsStorage);
        }
    }
}
