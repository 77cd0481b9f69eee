using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Replay.Core.Contracts.Export;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Export
{
    /// <summary>
    /// Keeps each agent's export configuration as a setting named by the agent id in the
    /// configuration namespace <see cref="ConfigurationName"/>.
    /// </summary>
    public class ExportConfigurationService : IExportConfigurationService
    {
        public const string ConfigurationName = "AgentExportConfigurations";

        private readonly object _lock = new object();
        private readonly IConfigurationService _configurationService;

        public ExportConfigurationService(IConfigurationService configurationService)
        {
            if (configurationService == null)
            {
                throw new ArgumentNullException("configurationService");
            }

            _configurationService = configurationService.OpenChildNamespace(ConfigurationName);
        }

        public IList<AgentExportConfiguration> GetAgentExportConfigurations()
        {
            lock (_lock)
            {
                using (var reader = _configurationService.GetReader())
                {
                    return reader.ReadAllSettings<AgentExportConfiguration>().Values.Where(c => c != null).ToList();
                }
            }
        }

        public AgentExportConfiguration GetAgentExportConfiguration(Guid agentId)
        {
            lock (_lock)
            {
                AgentExportConfiguration configuration;
                return _configurationService.TryReadSingleSetting(Key(agentId), out configuration) ? configuration : null;
            }
        }

        public void SetAgentExportConfiguration(AgentExportConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException("configuration");
            }

            lock (_lock)
            {
                _configurationService.WriteSingleSetting(Key(configuration.AgentId), configuration);
            }
        }

        public void DeleteAgentExportConfiguration(Guid agentId)
        {
            lock (_lock)
            {
                _configurationService.DeleteSingleSetting(Key(agentId));
            }
        }

        public void ReplaceAll(IEnumerable<AgentExportConfiguration> configurations)
        {
            lock (_lock)
            {
                foreach (var name in _configurationService.GetSubkeyNames().ToList())
                {
                    _configurationService.DeleteSingleSetting(name);
                }

                foreach (var configuration in configurations ?? Enumerable.Empty<AgentExportConfiguration>())
                {
                    _configurationService.WriteSingleSetting(Key(configuration.AgentId), configuration);
                }
            }
        }

        private static string Key(Guid agentId)
        {
            return agentId.ToString("D", CultureInfo.InvariantCulture);
        }
    }
}
