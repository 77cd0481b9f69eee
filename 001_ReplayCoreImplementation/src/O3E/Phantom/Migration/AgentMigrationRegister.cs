using System;
using System.Collections.Generic;
using System.Globalization;
using DatabaseClient.Implementation.DatabaseClient;
using Replay.Core.Contracts.O3E.Phantom.Migration;
using Replay.Core.Implementation.O3E.Phantom.MetadataCaching;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.O3E.Phantom.Migration
{
    /// <summary>
    /// Keeps the progress of migrating each agent from DVM to O3E in the Core's configuration (one setting per agent),
    /// so that a migration goes on after a restart; the per-volume-image progress of an agent is kept by its migration
    /// worker in a local database of its own.
    /// </summary>
    public class AgentMigrationRegister : IAgentMigrationRegisterInternal
    {
        public const string ConfigurationName = "AgentsMigrationProgress";

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IConfigurationService _configurationService;
        private readonly IConfigurationService _progressConfiguration;
        private readonly object _lock = new object();

        public AgentMigrationRegister(IConfigurationService configurationService)
        {
            if (configurationService == null)
                throw new ArgumentNullException("configurationService");

            _configurationService = configurationService;
            _progressConfiguration = configurationService.OpenChildNamespace(ConfigurationName);
        }

        /// <summary>The progress of the agent; an agent never configured for migration gets a new, not started one.</summary>
        public AgentMigrationProgressInfo ReadAgentMigrationProgress(Guid agentId)
        {
            AgentMigrationProgressInfo progress;
            return TryReadAgentMigrationProgress(agentId, out progress) ? progress : new AgentMigrationProgressInfo { AgentId = agentId };
        }

        public bool TryReadAgentMigrationProgress(Guid agentId, out AgentMigrationProgressInfo progress)
        {
            lock (_lock)
            {
                return _progressConfiguration.TryReadSingleSetting(Name(agentId), out progress) && progress != null;
            }
        }

        public IDictionary<Guid, AgentMigrationProgressInfo> ReadAgentsMigrationProgresses()
        {
            var result = new Dictionary<Guid, AgentMigrationProgressInfo>();
            lock (_lock)
            {
                foreach (var name in _progressConfiguration.GetSubkeyNames())
                {
                    Guid agentId;
                    AgentMigrationProgressInfo progress;
                    if (Guid.TryParse(name, out agentId) && _progressConfiguration.TryReadSingleSetting(name, out progress) && progress != null)
                    {
                        result[agentId] = progress;
                    }
                }
            }
            return result;
        }

        public void WriteAgentMigrationProgress(Guid agentId, AgentMigrationProgressInfo progress)
        {
            if (progress == null)
                throw new ArgumentNullException("progress");

            lock (_lock)
            {
                _progressConfiguration.WriteSingleSetting(Name(agentId), progress);
            }
        }

        public void DeleteAgentMigrationProgress(Guid agentId)
        {
            lock (_lock)
            {
                _progressConfiguration.DeleteSingleSetting(Name(agentId));
            }
        }

        /// <summary>Empties the database in which the agent's migration worker kept the progress of each volume image.</summary>
        public void DeleteVolumeImagesProgressInfo(Guid agentId)
        {
            var provider = new DatabaseClientProvider();
            using (var client = provider.GetClient<VolumeImageMigrationProgressInfo>(_configurationService, new DatabaseClientConfigurationAdjuster(agentId.ToString())))
            {
                client.OpenConnection();
                client.RemoveAll();
            }
            _logger.Debug("Volume images migration progress of agent '{0}' deleted", agentId);
        }

        private static string Name(Guid agentId)
        {
            return agentId.ToString("D", CultureInfo.InvariantCulture);
        }
    }
}
