/*
 * Backs up and restores each known agent's protection and transfer configuration through a
 * string-keyed backup container. Saving writes protection settings under the agent id's string and
 * transfer settings under "Transfer" followed by that id. Restoring walks the container's entry
 * names and applies the stored objects to agents that are still known. It leaves transfer settings
 * untouched when that entry is missing or holds a default configuration.
 */
using System;
using System.Collections.Generic;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Transfer;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Transfer
{
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design",
		"CA1063:ImplementIDisposableCorrectly",
		Justification = "nothing to dispose")]
	public sealed class TransferBackupableService : BaseService, ITransferBackupableService
	{
		private readonly IAgentsProvider _agentsProvider;
		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		public TransferBackupableService(IAgentsProvider agentsProvider)
		{
			_agentsProvider = agentsProvider;
		}

		public void SaveConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
		{
			foreach (IAgent agent in this._agentsProvider.AllKnownAgents.Values)
			{
				servicesConfigurationBackupContainer.WriteObject(agent.Configuration.OfProtection.Get(),
					agent.Id.ToString());
				servicesConfigurationBackupContainer.WriteObject(agent.Configuration.OfTransfer.Get(),
					"Transfer" + agent.Id);
			}
		}

		public void RestoreConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
		{
			IEnumerable<string> agentIds = servicesConfigurationBackupContainer.GetDataEntries();
			foreach (string agentIdStr in agentIds)
			{
				Guid agentId;
				IAgent agent;
				// Only entries that parse as a Guid and match a known agent are used; the
				// "Transfer"-prefixed entries fail the parse and are skipped here, and are read
				// instead through their agent's own entry.
				if (Guid.TryParse(agentIdStr, out agentId) &&
					_agentsProvider.AllKnownAgents.TryGetValue(agentId, out agent))
				{
					agent.Configuration.OfProtection.Set(
						servicesConfigurationBackupContainer.ReadObject<AgentProtectionConfiguration>(agentIdStr));
					// Protection settings are applied before this block, so a KeyNotFoundException
					// here leaves them in place and is only logged.
					try
					{
						var transferConfiguration =
							servicesConfigurationBackupContainer.ReadObject<AgentTransferConfiguration>("Transfer" + agentIdStr);
						if (!transferConfiguration.IsDefault())
						{
							agent.Configuration.OfTransfer.Set(transferConfiguration);
						}
					}
					catch (KeyNotFoundException)
					{
						_logger.Debug("Transfer configuration for agent '{0}' is absent", agentIdStr);
					}
				}
			}
		}
	}
}
