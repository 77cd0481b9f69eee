using System;
using System.Threading;
using Replay.Agent.Contracts.Pairing;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Pairing;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Agents;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.VSphere
{
    /// <summary>
    /// Base of the clients of ESXi server and virtual machine agents. There is no agent software to call: the
    /// server's web service stands in for it, so the calls the base client would send to an agent are answered here
    /// from the descriptor and the Core's own metadata, or refused.
    /// </summary>
    public abstract class BaseEsxAgentClient : AgentClient, IAgentClient
    {
        protected BaseEsxAgentClient(
            AgentDescriptor agentDescriptor,
            IMetadataCacheService metadataCacheService,
            IRecoveryPointsProvider recoveryPointsProvider,
            IAgentsProvider agentsProvider,
            CancellationToken shutdownCancellationToken)
            : base(null, null, shutdownCancellationToken)
        {
            if (agentDescriptor == null)
            {
                throw new ArgumentNullException(nameof(agentDescriptor));
            }

            AgentDescriptor = agentDescriptor;
            MetadataCacheService = metadataCacheService;
            RecoveryPointsProvider = recoveryPointsProvider;
            AgentsProvider = agentsProvider;
        }

        /// <summary>
        /// The agent's host URI: the server, or the virtual machine on it.
        /// </summary>
        public new Uri Uri
        {
            get { return AgentDescriptor.HostUri; }
        }

        protected AgentDescriptor AgentDescriptor { get; private set; }

        protected IMetadataCacheService MetadataCacheService { get; private set; }

        protected IRecoveryPointsProvider RecoveryPointsProvider { get; private set; }

        protected IAgentsProvider AgentsProvider { get; private set; }

        /// <summary>
        /// The agent's id as the server or virtual machine keeps it.
        /// </summary>
        protected abstract Guid Id { get; }

        protected string EsxServerHost
        {
            get { return AgentDescriptor.HostUri.Host; }
        }

        protected int EsxServerPort
        {
            get { return AgentDescriptor.HostUri.Port; }
        }

        /// <summary>
        /// The login to the server.
        /// </summary>
        protected BaseCredentials Credentials
        {
            get
            {
                var credentials = AgentDescriptor.Credentials;
                return credentials == null
                    ? null
                    : new BaseCredentials { UserName = credentials.UserName, Password = credentials.Password, PasswordDecrypted = credentials.PasswordDecrypted };
            }
        }

        /// <summary>
        /// The Core itself serves these agents, so they have its version.
        /// </summary>
        protected Version Version
        {
            get { return typeof(BaseEsxAgentClient).Assembly.GetName().Version; }
        }

        /// <summary>
        /// An agentless machine has none of the features that agent software adds.
        /// </summary>
        public new AgentFeatures GetAgentFeatures()
        {
            return new AgentFeatures();
        }

        public override Guid VerifyConnect(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Id;
        }

        public override Guid VerifyConnectWithOptionalAuthentication(bool useNtlm, CancellationToken cancellationToken)
        {
            return VerifyConnect(cancellationToken);
        }

        public override AgentPairingSettings GetPairingSettings()
        {
            return new AgentPairingSettings
            {
                AgentId = Id,
                CoreId = MetadataCacheService.GetCoreMetadata().CoreId
            };
        }

        /// <summary>
        /// Pairing an agentless machine is keeping the Core's id with it, which the derived client does; nothing is
        /// sent anywhere.
        /// </summary>
        public override AgentPairingResult Pair(AgentPairingSettings agentPairingSettings, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return new AgentPairingResult();
        }

        public override void RemovePairing()
        {
        }

        /// <summary>
        /// A rollback into an agentless machine is written by the Core itself, which needs no address of its replay
        /// engine; there is nothing to determine.
        /// </summary>
        public override void DeterminateAutomaticallyAcquiringReplayEngineAddress()
        {
        }

        public override ITransferAgentClient GetTransferAgentClient()
        {
            throw new NotSupportedException(VSphereLocalization.ErrorOperationNotSupported);
        }
    }
}
