/*
 * Holds the shared agent, settings and name-selection services once. It pairs them with the
 * request and core id, which vary per backup, to produce a BackupManifestGenerator.
 */
using System;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Settings;
using Replay.Core.Implementation.Agents;

namespace Replay.Core.Implementation.Backup.Jobs
{
    public class BackupManifestGeneratorFactory : IBackupManifestGeneratorFactory
    {
        private readonly IAgentsProvider _agentsProvider;
        private readonly ICoreSettingsService _coreSettingsService;
        private readonly IAgentNameSelector _agentNameSelector;

        public BackupManifestGeneratorFactory(IAgentsProvider agentsProvider, ICoreSettingsService coreSettingsService, IAgentNameSelector agentNameSelector)
        {
            _agentsProvider = agentsProvider;
            _coreSettingsService = coreSettingsService;
            _agentNameSelector = agentNameSelector;
        }

        /// <summary>
        /// Each call returns a new generator, so generators never share request state; only the
        /// injected services are common to them.
        /// </summary>
        public IBackupManifestGenerator Create(BackupJobRequest request, Guid coreId)
        {
            return new BackupManifestGenerator(request, coreId, _agentsProvider, _coreSettingsService, _agentNameSelector);
        }
    }
}
