using System;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Replication;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Agents
{
    /// <summary>
    /// What a machine replicated from another (master) Core keeps on this Core, for the replicated or
    /// failover agent that wraps it: the master it comes from and its name there (replication settings),
    /// what kind of machine it is (its protection settings, as the master sent them), the repository its
    /// replicas go to, and the machine's metadata as the master last sent it, kept in the agent's own
    /// configuration.
    /// </summary>
    public class SlaveCoreAgent : ISlaveCoreAgentImplementation
    {
        /// <summary>
        /// The setting, in the agent's own configuration namespace, that holds the metadata sent by the master.
        /// </summary>
        public const string ReplicatedAgentDataSettingName = "ReplicatedAgentData";

        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IAgent _agent;
        private readonly IConfigurationService _agentConfigurationService;
        private readonly Lazy<IEncryptionKeyService> _encryptionKeyService;

        public SlaveCoreAgent(IAgent agent, IConfigurationService agentConfigurationService, Lazy<IEncryptionKeyService> encryptionKeyService)
        {
            _agent = agent;
            _agentConfigurationService = agentConfigurationService;
            _encryptionKeyService = encryptionKeyService;
        }

        /// <summary>
        /// Guid.Empty until the master Core is known.
        /// </summary>
        public Guid ReplicatedFromCoreId
        {
            get
            {
                var settings = _agent.Configuration.ReplicationSettings.Get();
                return settings != null && settings.RemoteCoreSummaryInfo != null ? settings.RemoteCoreSummaryInfo.Id : Guid.Empty;
            }
        }

        public bool IsCluster
        {
            get { return ProtectionSettings.IsCluster; }
        }

        public Guid ParentClusterId
        {
            get { return ProtectionSettings.ParentClusterAgentId; }
        }

        public Guid ParentAgentId
        {
            get { return ProtectionSettings.ParentAgentId; }
        }

        public MachineFlags MachineFlags
        {
            get { return ProtectionSettings.MachineFlags; }
        }

        private AgentProtectionSettings ProtectionSettings
        {
            get { return _agent.Configuration.ProtectionSettings.Get() ?? new AgentProtectionSettings(); }
        }

        /// <summary>
        /// A new copy on each call; null when the master has sent none yet.
        /// </summary>
        public AgentMetadata GetMetadata()
        {
            var data = ReadReplicatedAgentData();
            return data != null ? data.AgentMetadata : null;
        }

        public AgentSummaryMetadata GetSummaryMetadata()
        {
            var data = ReadReplicatedAgentData();
            return data != null ? data.AgentSummaryMetadata : null;
        }

        public RemoteReplicatedAgentData ReadReplicatedAgentData()
        {
            RemoteReplicatedAgentData data;
            return _agentConfigurationService.TryReadSingleSetting(ReplicatedAgentDataSettingName, out data) ? data : null;
        }

        public void WriteReplicatedAgentData(RemoteReplicatedAgentData agentData)
        {
            if (agentData == null)
            {
                throw new ArgumentNullException(nameof(agentData));
            }

            _agentConfigurationService.WriteSingleSetting(ReplicatedAgentDataSettingName, agentData);
        }

        public void DeleteAgentDataFile()
        {
            _agentConfigurationService.DeleteSingleSetting(ReplicatedAgentDataSettingName);
        }

        public void ChangeAgentReplicatedCoreInfo(RemoteCoreSummaryInfo info)
        {
            _agent.Configuration.ReplicationSettings.Change(settings => settings.RemoteCoreSummaryInfo = info);
        }

        /// <summary>
        /// The name of the machine on the master Core, which is also its name here.
        /// </summary>
        public void ChangeAgentName(string newName)
        {
            _agent.Configuration.ReplicationSettings.Change(settings => settings.ReplicatedAgentName = newName);
            _agent.Configuration.ProtectionSettings.Change(settings => settings.DisplayName = newName);
        }

        public void SetReplicatedAgentRepository(Guid repositoryId)
        {
            var storage = _agent.Configuration.OfProtection.Get().StorageConfiguration ?? new AgentProtectionStorageConfiguration();
            storage.RepositoryId = repositoryId;
            _agent.Configuration.OfProtection.SetOrUpdateStorageConfiguration(storage, true);
        }

        public void SetAgentDataStoreStatus(bool enableSafeDataStoring)
        {
            var storage = _agent.Configuration.OfProtection.Get().StorageConfiguration ?? new AgentProtectionStorageConfiguration();
            storage.EnableSafeDataStoring = enableSafeDataStoring;
            _agent.Configuration.OfProtection.SetOrUpdateStorageConfiguration(storage, false);
        }

        /// <summary>
        /// Takes what the master sends with a metadata update: the machine's metadata, its encryption key
        /// (imported as a replicated key, and the one its replicas are read with), what kind of machine it
        /// is and how to reach it (for a failover), its volumes and their schedules, and its application
        /// settings. The machine's name, type and tags here, its repository and the retention policy of
        /// this Core stay as they are.
        /// </summary>
        public void UpdateAgentInfo(RemoteReplicatedAgentInfo agentInfo)
        {
            if (agentInfo == null)
            {
                throw new ArgumentNullException(nameof(agentInfo));
            }

            var configuration = _agent.Configuration;
            if (agentInfo.RemoteReplicatedAgentData != null && (agentInfo.RemoteReplicatedAgentData.AgentMetadata != null || agentInfo.RemoteReplicatedAgentData.AgentSummaryMetadata != null))
            {
                WriteReplicatedAgentData(agentInfo.RemoteReplicatedAgentData);
            }

            if (agentInfo.EncryptionKey != null)
            {
                var keyInfo = _encryptionKeyService.Value.ImportKey(agentInfo.EncryptionKey, true);
                var storage = configuration.OfProtection.Get().StorageConfiguration ?? new AgentProtectionStorageConfiguration();
                storage.EncryptionKeyId = keyInfo != null ? keyInfo.Id : agentInfo.EncryptionKey.Id;
                configuration.OfProtection.SetOrUpdateStorageConfiguration(storage, false);
            }

            var master = agentInfo.AgentProtectionSettings;
            if (master != null)
            {
                configuration.ProtectionSettings.Change(settings =>
                {
                    settings.MachineFlags = master.MachineFlags;
                    settings.IsCluster = master.IsCluster;
                    settings.ParentAgentId = master.ParentAgentId;
                    settings.ParentClusterAgentId = master.ParentClusterAgentId;
                    settings.HostUri = master.HostUri;
                    settings.Credentials = master.Credentials;
                    settings.MetadataCredentials = master.MetadataCredentials;
                    settings.ClientCertificate = agentInfo.SerializedAgentClientCertificate ?? master.ClientCertificate;
                    settings.ClientCertificateThumbprint = master.ClientCertificateThumbprint;
                    settings.ServerCertificateThumbprint = master.ServerCertificateThumbprint;
                    settings.LastKnownVersion = master.LastKnownVersion;
                    settings.HyperVResourceType = master.HyperVResourceType;
                    settings.MachineDetails = master.MachineDetails;
                    settings.IsVolumeGroupingEnabled = master.IsVolumeGroupingEnabled;
                });
            }

            if (agentInfo.AgentProtectionConfiguration != null && agentInfo.AgentProtectionConfiguration.ProtectionGroups != null)
            {
                configuration.OfProtection.Change(protection => protection.ProtectionGroups = agentInfo.AgentProtectionConfiguration.ProtectionGroups, false);
            }

            SetIfSent(configuration.OfTransfer, agentInfo.AgentTransferConfiguration);
            SetIfSent(configuration.SqlSettings, agentInfo.AgentSqlSettings);
            SetIfSent(configuration.ExchangeSettings, agentInfo.AgentExchangeServerSettings);
            SetIfSent(configuration.RecoveryPointCheckSettings, agentInfo.AgentRecoveryPointCheckSettings);
            Logger.Debug("The replicated agent '{0}' ({1}) took the settings sent by its master Core {2}", _agent.DisplayName, _agent.Id, ReplicatedFromCoreId);
        }

        private static void SetIfSent<T>(Replay.Core.Contracts.Configuring.IConfigurator<T> configurator, T value)
            where T : class
        {
            if (value != null)
            {
                configurator.Set(value);
            }
        }
    }
}
