/*
 * Enforces appliance limits on replication before handing each call to the base replication
 * service: caps on outgoing (slave) and incoming (master) replication cores, and on how many
 * distinct encryption keys the core may hold. Remote cores are ranked by creation date, so the
 * oldest ones up to the cap stay usable and any newer ones are over quota. Depending on the call,
 * an over-quota core causes a refusal with ApplianceRestrictionException, paused agents, or an
 * empty configuration. Limits are read from the version limitation manager on every call, and each
 * check is skipped when its limitation group is not enabled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using Replay.Common.Contracts.ApplicationId;
using Replay.Common.Contracts.Metadata;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.CoreConfigurationBackupRestore;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Pairing;
using Replay.Core.Contracts.Replication.SeedDrive;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Settings;
using Replay.Core.Implementation.Limitation;
using Replay.Core.Implementation.Replication.SeedDrive;
using Replay.Core.Implementation.Repositories;
using Replay.Logging;
using Replay.Localization.Base.Contracts;
using Replay.ServiceHost.Contracts.Certificates;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Configuration;

namespace Replay.Core.Implementation.Replication
{
	[RestoreAfter(typeof (ILicenseService))]
	[BackupConfigurationName(typeof(ReplicationService))]
	public class LimitedReplicationService : ReplicationService
	{
		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		private readonly IVersionLimitationManager _versionLimitationManager;
		/// <summary>
		/// Used only to list the encryption keys already held by this core, so incoming keys can be
		/// counted against the limit.
		/// </summary>
		private readonly IEncryptionKeyService _encryptionKeyService;

		/// <summary>
		/// All dependencies except the limitation manager and the encryption key service go
		/// straight to the base class; those two exist only for the checks in this subclass.
		/// </summary>
		public LimitedReplicationService(IConfigurationService configurationService,
			ICertificateService certificateService, IApplicationIdService coreIdService,
			ICoreReplicationClientFactory coreReplicationClientFactory, IRemoteSlaveCoreFactory remoteSlaveCoreFactory,
			IRemoteMasterCoreFactory remoteMasterCoreFactory, IRepositoriesProvider repositoriesProvider,
			IRepositoriesMaintenanceManager repositoriesMaintenanceManager, IBackgroundJobsProvider backgroundJobsProvider,
			IWhiteLabelingService whiteLabelingService, ICoreSettingsService coreSettingsService,
			Contracts.Agents.IAgentsProvider agentProvider, Contracts.Agents.IAgentsServiceEventsProvider agentsServiceEventsProvider,
			IVersionLimitationManager versionLimitationManager, IRemoteCoresStorage remoteCoresStorage,
			IEventGenerator eventGenerator, ISeedDriveService seedDriveService,
			IEncryptionKeyService encryptionKeyService, ICoreMetadataService coreMetadataService, IBackgroundJobService backgroundJobService, ICoreFeaturesProvider coreFeaturesProvider)
			: base(configurationService, certificateService, coreIdService, coreReplicationClientFactory, remoteSlaveCoreFactory,
				remoteMasterCoreFactory, repositoriesProvider, repositoriesMaintenanceManager, backgroundJobsProvider,
				whiteLabelingService, coreSettingsService, agentProvider, agentsServiceEventsProvider, remoteCoresStorage, eventGenerator, seedDriveService, coreMetadataService, backgroundJobService, coreFeaturesProvider)
		{
			_versionLimitationManager = versionLimitationManager;
			_encryptionKeyService = encryptionKeyService;
		}

		/// <summary>
		/// Only resuming is checked: a configuration with IsPaused set goes straight to the base
		/// call. Slave cores are sorted oldest first and indices from MaxSlaveReplicationCores
		/// upward are over quota. With a cap of 2 and slaves A, B, C in creation order, the loop
		/// visits only index 2, so resuming any agent on C throws while A and B pass.
		/// </summary>
		public override void SetAgentReplicationPauseConfiguration(Guid slaveCoreId, Guid agentId,
			ReplicationPauseConfiguration pauseConfiguration)
		{
			if (!pauseConfiguration.IsPaused)
			{
				var versionLimitations = _versionLimitationManager.VersionLimitation;
				if (versionLimitations.ReplicationLimitations.IsEnabled())
				{
					// A cap of zero means outgoing replication is not allowed at all, so any
					// resume is refused before the ranking is built.
					if (versionLimitations.ReplicationLimitations.MaxSlaveReplicationCores == 0)
						throw new ApplianceRestrictionException(SafeFormatter.Format(ReplicationLocalization.Culture,
							ReplicationLocalization.DoesNotSupportOutputReplication, versionLimitations.ProductAlias));

					var allowedReplicatedSlaveCores = RemoteCoresStorage.AllSlaveCores
						.OrderBy(kv => kv.Value.RemoteSlaveCoreConfiguration.CreatedDate()).ToArray();
					if (allowedReplicatedSlaveCores.Length > versionLimitations.ReplicationLimitations.MaxSlaveReplicationCores)
					{
						//ignore only first amount of allowed
						for (var i = versionLimitations.ReplicationLimitations.MaxSlaveReplicationCores;
							i < allowedReplicatedSlaveCores.Length;
							++i)
						{
							if (allowedReplicatedSlaveCores[i].Key == slaveCoreId)
								throw new ApplianceRestrictionException(SafeFormatter.Format(ReplicationLocalization.Culture,
									ReplicationLocalization.OnlyAmountOfOutputReplicationCoresSupported,
									versionLimitations.ProductAlias, versionLimitations.ReplicationLimitations.MaxSlaveReplicationCores));
						}
					}
				}

				// Runs whether or not limitations are enabled. It finds the slave core by id,
				// reads the agent's status from it and refuses the resume when the slave side has
				// paused replication for that agent, because resuming only on this side would not
				// restart it.
				var slaveCore = RemoteCoresStorage.AllSlaveCores.SingleOrDefault(x => x.Key == slaveCoreId);
				var remoteCoreStatusInfo = (RemoteCoreAgentInfoStatus)slaveCore.Value.FindReplicatedAgentById(agentId).GetInfo(true);
				if (remoteCoreStatusInfo.RemotePauseReplication)
				{
					throw new ReplicationException(SafeFormatter.Format(ReplicationLocalization.Culture,
						ReplicationLocalization.ReplicationForAgentIsPausedOnRemoteSlaveCore, agentId));
				}
			}
			// Reached only when no check above threw, so a refused resume leaves the stored pause
			// configuration unchanged.
			base.SetAgentReplicationPauseConfiguration(slaveCoreId, agentId, pauseConfiguration);
			
		}

		/// <summary>
		/// Mirrors the slave-core check for incoming replication, with master cores ranked by
		/// creation date against MaxMasterReplicationCores. Unlike the slave variant, there is no
		/// remote-pause lookup here.
		/// </summary>
		public override void SetAgentReplicationPauseConfigurationForMasterCores(Guid masterCoreId, Guid agentId,
			ReplicationPauseConfiguration pauseConfiguration)
		{
			if (!pauseConfiguration.IsPaused)
			{
				var versionLimitations = _versionLimitationManager.VersionLimitation;
				if (versionLimitations.ReplicationLimitations.IsEnabled())
				{
					if (versionLimitations.ReplicationLimitations.MaxMasterReplicationCores == 0)
						throw new ApplianceRestrictionException(SafeFormatter.Format(ReplicationLocalization.Culture,
							ReplicationLocalization.DoesNotSupportInputReplication, versionLimitations.ProductAlias));

					var allowedReplicatedMasterCores = RemoteCoresStorage.AllMasterCores
						.OrderBy(kv => kv.Value.RemoteMasterCoreConfiguration.CreatedDate()).ToArray();
					if (allowedReplicatedMasterCores.Length > versionLimitations.ReplicationLimitations.MaxMasterReplicationCores)
					{
						//ignore only first amount of allowed
						for (var i = versionLimitations.ReplicationLimitations.MaxMasterReplicationCores;
							i < allowedReplicatedMasterCores.Length;
							++i)
						{
							if (allowedReplicatedMasterCores[i].Key == masterCoreId)
								throw new ApplianceRestrictionException(SafeFormatter.Format(ReplicationLocalization.Culture,
									ReplicationLocalization.OnlyAmountOfInputReplicationCoresSupported,
									versionLimitations.ProductAlias, versionLimitations.ReplicationLimitations.MaxMasterReplicationCores));
						}
					}
				}
			}
			base.SetAgentReplicationPauseConfigurationForMasterCores(masterCoreId, agentId, pauseConfiguration);
		}

		/// <summary>
		/// Does not refuse an over-quota slave core. Instead it marks the demand as paused so the
		/// agents are still added but do not replicate. There is no separate zero-cap check: with a
		/// cap of 0 and one slave, Length 1 &gt; 0 and the loop starts at index 0, so that slave's
		/// agents are paused.
		/// </summary>
		public override Guid AddAgentsByDemand(Guid coreId, AddAgentsDemand addAgentsDemand)
		{
			var versionLimitations = _versionLimitationManager.VersionLimitation;
			if (versionLimitations.ReplicationLimitations.IsEnabled())
			{
				var allowedReplicatedSlaveCores = RemoteCoresStorage.AllSlaveCores
						.OrderBy(kv => kv.Value.RemoteSlaveCoreConfiguration.CreatedDate()).ToArray();
				if (allowedReplicatedSlaveCores.Length > versionLimitations.ReplicationLimitations.MaxSlaveReplicationCores)
				{
					//ignore only first amount of allowed
					for (var i = versionLimitations.ReplicationLimitations.MaxSlaveReplicationCores;
						i < allowedReplicatedSlaveCores.Length;
						++i)
					{
						if (allowedReplicatedSlaveCores[i].Key == coreId)
						{
							//make it paused
							addAgentsDemand.IsPaused = true;

							// Builds a log list such as "Name(id), Name2(id2)" using the invariant
							// culture, so the log text does not depend on the server's locale.
							var formattedAgents = string.Join(", ", addAgentsDemand.DemandedAgents.Select(
								da => string.Format(CultureInfo.InvariantCulture, "{0}({1})", da.AgentInfo.DisplayName, da.AgentInfo.Id)));
							_logger.Info("Identified attempt to use configuration of replication service that is not allowed for this {1}. Replication of agents '{0}' will be paused. ",
								formattedAgents, _versionLimitationManager.VersionLimitation.ProductAlias);
							// Stops at the first matching entry, since the flag has already been
							// set.
							break;
						}
					}
				}
			}

			return base.AddAgentsByDemand(coreId, addAgentsDemand);
		}

		/// <summary>
		/// Same rule as AddAgentsByDemand, applied to the request form: agents added to an
		/// over-quota slave core are flagged as paused and logged rather than rejected.
		/// </summary>
		public override Guid AddAgentsByRequest(Guid coreId, AddAgentsRequest addAgentsRequest)
		{
			var versionLimitations = _versionLimitationManager.VersionLimitation;
			if (versionLimitations.ReplicationLimitations.IsEnabled())
			{
				var allowedReplicatedSlaveCores = RemoteCoresStorage.AllSlaveCores
						.OrderBy(kv => kv.Value.RemoteSlaveCoreConfiguration.CreatedDate()).ToArray();
				if (allowedReplicatedSlaveCores.Length > versionLimitations.ReplicationLimitations.MaxSlaveReplicationCores)
				{
					//ignore only first amount of allowed
					for (var i = versionLimitations.ReplicationLimitations.MaxSlaveReplicationCores;
						i < allowedReplicatedSlaveCores.Length;
						++i)
					{
						if (allowedReplicatedSlaveCores[i].Key == coreId)
						{
							//make it paused
						addAgentsRequest.IsPaused = true;

							var formattedAgents = string.Join(", ", addAgentsRequest.RequestedAgents.Select(
								da => string.Format(CultureInfo.InvariantCulture, "{0}({1})", da.AgentInfo.DisplayName, da.AgentInfo.Id)));
							_logger.Info("Identified attempt to use configuration of replication service that is not allowed for this {1}. Replication of agents '{0}' will be paused. ",
								formattedAgents, _versionLimitationManager.VersionLimitation.ProductAlias);
							break;
						}
					}
				}
			}

			return base.AddAgentsByRequest(coreId, addAgentsRequest);
		}

		/// <summary>
		/// Counts the distinct, non-empty encryption key ids among the demanded agents. Agents
		/// without a key add nothing, and several agents sharing one key count once. The check runs
		/// before the base verification, so an over-limit demand fails before anything is verified.
		/// </summary>
		public override void HandleVerifyAddAgentsByDemand(AddAgentsDemand addAgentsDemand)
		{
			if (_versionLimitationManager.VersionLimitation.EncryptionKeyLimitations.IsEnabled())
			{
				var distinctReceivedEncryptionKeys = addAgentsDemand.DemandedAgents
					.Where(agent => !string.IsNullOrEmpty(agent.EncryptionKeyId))
					.Select(agent => agent.EncryptionKeyId)
					.Distinct().ToList();
				ThrowIfMoreThenAllowedEncryptionKeys(distinctReceivedEncryptionKeys);
			}

			base.HandleVerifyAddAgentsByDemand(addAgentsDemand);
		}

		/// <summary>
		/// Forcing replication is refused outright when the cap is zero. Otherwise the cores beyond
		/// the cap in creation order are collected, and the request is rejected if it touches any
		/// of them.
		/// </summary>
		public override void ForceReplication(ForceReplicationRequest forceReplicationRequest)
		{
			var versionLimitations = _versionLimitationManager.VersionLimitation;
			if(versionLimitations.ReplicationLimitations.IsEnabled())
			{
				if (versionLimitations.ReplicationLimitations.MaxSlaveReplicationCores == 0)
					throw new ApplianceRestrictionException(SafeFormatter.Format(ReplicationLocalization.Culture,
						ReplicationLocalization.DoesNotSupportOutputReplication, versionLimitations.ProductAlias));

				var notAllowedReplicatedSlaveCores = new List<KeyValuePair<Guid, IRemoteSlaveCore>>();
				var allowedReplicatedSlaveCores = RemoteCoresStorage.AllSlaveCores
						.OrderBy(kv => kv.Value.RemoteSlaveCoreConfiguration.CreatedDate()).ToArray();
				if (allowedReplicatedSlaveCores.Length > versionLimitations.ReplicationLimitations.MaxSlaveReplicationCores)
				{
					//take into consideration only first amount of allowed
					for (var i = versionLimitations.ReplicationLimitations.MaxSlaveReplicationCores;
						i < allowedReplicatedSlaveCores.Length;
						++i)
					{
						notAllowedReplicatedSlaveCores.Add(allowedReplicatedSlaveCores[i]);
					}
				}

				if (notAllowedReplicatedSlaveCores.Any())
				{
					// An empty CoreId means the request names agents only. Each agent is then
					// looked up on every over-quota slave, and one hit anywhere throws, even if
					// the agent also replicates to an allowed core.
					if (forceReplicationRequest.CoreId == Guid.Empty)
					{
						foreach (var agentId in forceReplicationRequest.Agents)
						{
							// A lazy projection: FindReplicatedAgentById runs only as Any
							// enumerates it, and stops at the first non-null result.
							var rraInfo = notAllowedReplicatedSlaveCores
											.Select(slaveCore => slaveCore.Value.FindReplicatedAgentById(agentId));

							if(rraInfo.Any(agent => agent != null))
								throw new ApplianceRestrictionException(SafeFormatter.Format(ReplicationLocalization.Culture,
									ReplicationLocalization.OnlyAmountOfOutputReplicationCoresSupported, versionLimitations.ProductAlias, versionLimitations.ReplicationLimitations.MaxSlaveReplicationCores));
						}
					}
					else
					{
						// With a specific core id, only that core's rank matters; the agent list
						// is not examined.
						var rraInfo = notAllowedReplicatedSlaveCores
										.Any(slaveCore => slaveCore.Key == forceReplicationRequest.CoreId);
						if (rraInfo)
						{
							throw new ApplianceRestrictionException(SafeFormatter.Format(ReplicationLocalization.Culture,
								ReplicationLocalization.OnlyAmountOfOutputReplicationCoresSupported, versionLimitations.ProductAlias, versionLimitations.ReplicationLimitations.MaxSlaveReplicationCores));
						}
					}
				}
			}
			base.ForceReplication(forceReplicationRequest);
		}

		/// <summary>
		/// Checks the backed-up master and slave counts on their own, without adding the current
		/// counts, and throws before the base restore runs. An over-limit backup therefore restores
		/// nothing rather than part of itself.
		/// </summary>
		public override void RestoreConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
		{
			if (_versionLimitationManager.VersionLimitation.ReplicationLimitations.IsEnabled())
			{
				var remoteCoresConfiguration = servicesConfigurationBackupContainer.ReadObject<RemoteCoresConfiguration>(
					RemoteCoresConfigurationName);
				ThrowIfMoreThenAllowedMasterOrSlaveCores(remoteCoresConfiguration.Masters.Count,
					remoteCoresConfiguration.Slaves.Count);
			}
			base.RestoreConfiguration(servicesConfigurationBackupContainer);
		}

		/// <summary>
		/// The check counts existing slave cores plus the one being paired. With a cap of 1 and one
		/// slave already paired, 1 + 1 = 2 &gt; 1 throws the "only N supported" message. With a cap
		/// of 0, the "not supported" message is chosen instead.
		/// </summary>
		public override Guid SendPairingDemand(RemoteCoreDescriptor descriptor, ReplicationPairingDemand pairingDemand)
		{
			//limit allowed replication cores, not by targetRole
			var versionLimitation = _versionLimitationManager.VersionLimitation;
			if (versionLimitation.ReplicationLimitations.IsEnabled())
			{
				if (RemoteSlaveCoresCount + 1 > versionLimitation.ReplicationLimitations.MaxSlaveReplicationCores)
				{
					var messageFormat = (versionLimitation.ReplicationLimitations.MaxSlaveReplicationCores == 0)
						? ReplicationLocalization.DoesNotSupportOutputReplication
						: ReplicationLocalization.OnlyAmountOfOutputReplicationCoresSupported;

					throw new ApplianceRestrictionException(SafeFormatter.Format(ReplicationLocalization.Culture,
						messageFormat, versionLimitation.ProductAlias, versionLimitation.ReplicationLimitations.MaxSlaveReplicationCores));
				}
			}

			return base.SendPairingDemand(descriptor, pairingDemand);
		}

		/// <summary>
		/// Same pairing limit as SendPairingDemand, applied when pairing is started from a host
		/// address.
		/// </summary>
		public override Guid SendPairingRequest(Uri hostUri, ReplicationPairingRequest pairingRequest)
		{
			//limit allowed replication cores, not by targetRole
			var versionLimitation = _versionLimitationManager.VersionLimitation;
			if (versionLimitation.ReplicationLimitations.IsEnabled())
			{
				if (RemoteSlaveCoresCount + 1 > versionLimitation.ReplicationLimitations.MaxSlaveReplicationCores)
				{
					var messageFormat = (versionLimitation.ReplicationLimitations.MaxSlaveReplicationCores == 0)
						? ReplicationLocalization.DoesNotSupportOutputReplication
						: ReplicationLocalization.OnlyAmountOfOutputReplicationCoresSupported;

					throw new ApplianceRestrictionException(SafeFormatter.Format(ReplicationLocalization.Culture,
						messageFormat, versionLimitation.ProductAlias, versionLimitation.ReplicationLimitations.MaxSlaveReplicationCores));
				}
			}

			return base.SendPairingRequest(hostUri, pairingRequest);
		}

		/// <summary>
		/// The base call runs first because it fills response.PendingAgents, which the key check
		/// reads. When the limit is exceeded, the exception leaves the method after the response
		/// has already been populated.
		/// </summary>
		protected override void PopulateRespondingAgentsInfo(PendingReplicationPairingResponse response,
			PendingReplicationPairingRequest request)
		{
			base.PopulateRespondingAgentsInfo(response, request);


			if (_versionLimitationManager.VersionLimitation.EncryptionKeyLimitations.IsEnabled())
			{
				var distinctReceivedEncryptionKeys = response.PendingAgents.Agents
					.Where(agent => !string.IsNullOrEmpty(agent.EncryptionKeyId))
					.Select(agent => agent.EncryptionKeyId)
					.Distinct().ToList();
				ThrowIfMoreThenAllowedEncryptionKeys(distinctReceivedEncryptionKeys);
			}
		}

		/// <summary>
		/// Adds the counts in the incoming configuration to the counts already held, so a merged
		/// total over either cap is caught.
		/// </summary>
		protected override void AddMasterAndSlaveCoresFromConfiguration(RemoteCoresConfiguration remoteCoresConfiguration)
		{
			if (_versionLimitationManager.VersionLimitation.ReplicationLimitations.IsEnabled())
			{

				try
				{
					ThrowIfMoreThenAllowedMasterOrSlaveCores(
						remoteCoresConfiguration.Masters.Count + RemoteMasterCoresCount,
						remoteCoresConfiguration.Slaves.Count + RemoteSlaveCoresCount);
				}
				catch(ApplianceRestrictionException ex)
				{
					//remove all remote cores
					remoteCoresConfiguration = new RemoteCoresConfiguration();
					_logger.WarnException(ex, "Identified attempt to use configuration of replication service that is not allowed for this {0}. Default configuration will be used.",
						_versionLimitationManager.VersionLimitation.ProductAlias);
				}
			}
			base.AddMasterAndSlaveCoresFromConfiguration(remoteCoresConfiguration);
		}

		/// <summary>
		/// Masters are checked before slaves, so when both counts are over their caps only the
		/// incoming-replication message is reported. A count equal to the cap passes.
		/// </summary>
		private void ThrowIfMoreThenAllowedMasterOrSlaveCores(int mastersCount, int slavesCount)
		{
			var versionLimitation = _versionLimitationManager.VersionLimitation;

			if (mastersCount > versionLimitation.ReplicationLimitations.MaxMasterReplicationCores)
			{
				// A cap of zero selects the "not supported" wording. The cap is still passed as a
				// format argument, and that wording may simply not use it.
				var messageFormat = (versionLimitation.ReplicationLimitations.MaxMasterReplicationCores == 0) ? ReplicationLocalization.DoesNotSupportInputReplication : ReplicationLocalization.OnlyAmountOfInputReplicationCoresSupported;
				throw new ApplianceRestrictionException(SafeFormatter.Format(ReplicationLocalization.Culture, messageFormat, versionLimitation.ProductAlias, versionLimitation.ReplicationLimitations.MaxMasterReplicationCores)
					);
			}

			if (slavesCount > versionLimitation.ReplicationLimitations.MaxSlaveReplicationCores)
			{
				var messageFormat = (versionLimitation.ReplicationLimitations.MaxSlaveReplicationCores == 0) ? ReplicationLocalization.DoesNotSupportOutputReplication : ReplicationLocalization.OnlyAmountOfOutputReplicationCoresSupported;
				throw new ApplianceRestrictionException(SafeFormatter.Format(ReplicationLocalization.Culture, messageFormat, versionLimitation.ProductAlias, versionLimitation.ReplicationLimitations.MaxSlaveReplicationCores)
					);
			}
		}

		/// <summary>
		/// An empty list returns at once, so agents without keys are accepted even when the allowed
		/// number is zero.
		/// </summary>
		private void ThrowIfMoreThenAllowedEncryptionKeys(ICollection<string> encryptionKeyIds)
		{
			if (encryptionKeyIds.Count == 0) return;

			// Counts keys already on this core whose id is not among the incoming ids, so a key
			// present on both sides is counted once in the total below.
			var duplicatedEncryptionKeyIds = _encryptionKeyService.GetAllKeys().Count(x => !encryptionKeyIds.Contains(x.Id));
			var allowedNumberOfEncryptionKeys = _versionLimitationManager.VersionLimitation.EncryptionKeyLimitations.NumberOfAllowedEncryptionKeys;
			// A limit of zero rejects any incoming key with the "not supported" message,
			// regardless of what is already stored.
			if (allowedNumberOfEncryptionKeys == 0)
			{
				var message = SafeFormatter.Format(Encryption.EncryptionLocalization.Culture, Encryption.EncryptionLocalization.EncryptionKeysAreNotSupported, this._versionLimitationManager.VersionLimitation.ProductAlias);
				throw new ApplianceRestrictionException(message);
			}
			else if (encryptionKeyIds.Count() + duplicatedEncryptionKeyIds > allowedNumberOfEncryptionKeys)
			{
				var message = SafeFormatter.Format(Encryption.EncryptionLocalization.Culture, Encryption.EncryptionLocalization.OnlyNEncryptionKeysAreAcceptableForTargetCoreAppliance, this._versionLimitationManager.VersionLimitation.ProductAlias, allowedNumberOfEncryptionKeys);
				throw new ApplianceRestrictionException(message);
			}
		}
	}
}
