namespace Replay.Core.Implementation.VSphere
{
    using System;
    using System.Threading;

    using Contracts.Agents;
    using Contracts.Metadata;
    using Contracts.Metadata.Cache;
    using Contracts.RecoveryPoints;
    using Contracts.VSphere;
    using Common.Contracts.Metadata;
    using Common.Contracts.Virtualization.ESXi;
    using Common.Implementation.Utilities;
    using Replay.Common.Contracts.Virtualization.VSphereApi;

    /// <summary>
    /// The EsxServer agent client.
    /// </summary>
    public class EsxServerAgentClient : BaseEsxAgentClient, IAgentClient
    {
        /// <summary>
        ///  The <see cref="IVSphereService"/> instance.
        /// </summary>
        private readonly IVSphereService _vsphereService;

        /// <summary>
        /// The agent descriptor.
        /// </summary>
        private readonly AgentDescriptor _agentDescriptor;

        /// <summary>
        /// The lazy id.
        /// </summary>
        private Lazy<Guid> _lazyId; 

        /// <summary>
        /// Gets the metadata singleton task.
        /// </summary>
        private SingletonTask<EsxServerSummary> _getCurrentMetadataTask = new SingletonTask<EsxServerSummary>();

        /// <summary>
        /// The verify connect singleton task.
        /// </summary>
        private SingletonTask _verifyConnectTask = new SingletonTask();

        /// <summary>
        /// Initializes a new instance of the <see cref="EsxServerAgentClient" /> class.
        /// </summary>
        /// <param name="agentDescriptor">The agent descriptor.</param>
        /// <param name="vsphereService">The <see cref="IVSphereService"/>.</param>
        /// <param name="metadataCacheService">The metadata cache service.</param>
        /// <param name="recoveryPointsProvider">The recovery points provider.</param>
        /// <param name="agentsProvider">The agents provider.</param>
        /// <param name="shutdownCancellationToken">The shutdown cancellation token.</param>
        public EsxServerAgentClient(AgentDescriptor agentDescriptor, IVSphereService vsphereService, IMetadataCacheService metadataCacheService, IRecoveryPointsProvider recoveryPointsProvider, IAgentsProvider agentsProvider, CancellationToken shutdownCancellationToken)
            : base(agentDescriptor, metadataCacheService, recoveryPointsProvider, agentsProvider, shutdownCancellationToken)
        {
            this._agentDescriptor = agentDescriptor;
            this._vsphereService = vsphereService;
            // The id is read lazily from the host summary on first use. CancellationToken.None
            // keeps that lookup from being tied to whichever caller happens to trigger it first.
            this._lazyId = new Lazy<Guid>(() => GetEsxServerMetadata(CancellationToken.None).ServerId);
        }

        /// <summary>
        /// Gets the id.
        /// </summary>
        protected override Guid Id 
        {
            get
            {
                try
                {
                    // Lazy<T> built from a factory in its default mode stores a thrown exception
                    // and rethrows it on every later read, so one failure would stick for the life
                    // of this client.
                    return _lazyId.Value;
                }
                catch (Exception)
                {   
                    // Swapping in a fresh Lazy means the next read of Id tries the host again. The
                    // bare throw keeps the original exception and stack for this caller.
                    _lazyId = new Lazy<Guid>(() => GetEsxServerMetadata(CancellationToken.None).ServerId);
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets the current metadata.
        /// </summary>
        /// <param name="metadataCredentials">The metadata credentials.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The <see cref="AgentMetadata"/>.</returns>
        public override AgentMetadata GetCurrentMetadata(MetadataCredentials metadataCredentials, CancellationToken cancellationToken)
        {
            return new AgentMetadata
            {
                Version = Version,
                FullyQualifiedDomainName = this._agentDescriptor.HostUri.Host,
                EsxServerMetadata = GetEsxServerMetadata(cancellationToken),
                AgentFeatures = GetAgentFeatures()
            };
        }

        /// <summary>
        /// Gets the current summary metadata.
        /// </summary>
        /// <param name="metadataCredentials">The metadata credentials.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The <see cref="AgentSummaryMetadata"/>.</returns>
        public override AgentSummaryMetadata GetCurrentSummaryMetadata(MetadataCredentials metadataCredentials, CancellationToken cancellationToken)
        {
            // The summary is read once so that AgentId and EsxServerMetadata in the result come
            // from the same response.
            var esxServerMetadata = GetEsxServerMetadata(cancellationToken);
            return new AgentSummaryMetadata
            {
                AgentId = esxServerMetadata.ServerId,
                HostName = this.EsxServerHost,
                EsxServerMetadata = esxServerMetadata
            };
        }

        /// <summary>
        /// Verify connect.
        /// </summary>
        /// <param name="useNtlm">Use NTLM flag.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The server id.</returns>
        public override Guid VerifyConnectWithOptionalAuthentication(bool useNtlm, CancellationToken cancellationToken)
        {
            // The linked source cancels when either the service shuts down or the caller cancels.
            // It is disposed when this method returns.
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancellationToken, cancellationToken))
            {
                // remove cache if service not accessible
                _verifyConnectTask.Execute(
                    () =>
                    {
                        // The cached server is dropped only when the host is unreachable, so a
                        // healthy cached connection is kept and reused.
                        if (!_vsphereService.IsEsxServerAccessible(_agentDescriptor))
                        {
                            var esxServer = _vsphereService.GetEsxServer(_agentDescriptor);
                            _vsphereService.RemoveCachedEsxServer(esxServer);
                        }
                    }, cts.Token);

                // This runs after the accessibility check, so a cached server that just failed the
                // check has already been removed from the cache.
                return VerifyConnect(cts.Token);                
            }
        }

        /// <summary>
        /// Gets the esx server metadata.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The EsxServer metadata.</returns>
        private EsxServerSummary GetEsxServerMetadata(CancellationToken cancellationToken)
        {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancellationToken, cancellationToken))
            {
                // Every metadata read, including the one behind Id, goes through this single
                // SingletonTask field. The linked source stays alive until Execute returns.
                return _getCurrentMetadataTask.Execute(
                    () =>
                        this._vsphereService.GetEsxServerSummary(new EsxServerSummaryRequest(this.EsxServerHost, this.EsxServerPort, this.Credentials)), cts.Token);
            }
        }
    }
}
