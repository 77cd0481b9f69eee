/*
 * Turns a queued transfer request into the job request that starts a transfer, pulling settings
 * from the protected agent found by the request's agent id. It reads the agent's cached metadata,
 * its protection configuration and its transfer configuration. Client-side deduplication is kept
 * only on machines with enough cores. For ESX server or virtual machine agents, the stream count
 * comes from the server's settings and may be clamped by the preferred transport. Cloud requests
 * finally get the cloud repository id and the cloud transfer flag.
 */
using System;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.Transfer.Queuing.Contracts;
using Replay.Common.Implementation.Utilities;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using Cloud.DRaaS.Common.Contracts.Transfer;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Storage.Quota;
using Replay.Common.O3E.Contracts;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.VSphere;
using IAgent = Replay.Core.Contracts.Agents.IAgent;

namespace Replay.Core.Implementation.Transfer.Queuing.Implementation
{
    public class TransferRequestConverter : ITransferRequestConverter
    {
        private readonly IAgentsProvider _agentsProvider;
        private readonly IVSphereService _vsphereService;

        public TransferRequestConverter(IAgentsProvider agentsProvider, IVSphereService vsphereService)
        {
            _agentsProvider = agentsProvider;
            _vsphereService = vsphereService;
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It's ok")]
        public TransferJobRequest ConvertToTransferJobRequest(TransferRequest transferRequest)
        {
            var agent = _agentsProvider.ProtectedAgents[transferRequest.AgentId];
            // Metadata may be null; each later use checks for that before reading processors or
            // volumes.
            var agentMetadata = agent.GetCachedMetadata(true);

            var allAgentConfig = agent.Configuration.OfProtection.Get();
            // Single throws if no protection group, or more than one, has the requested id.
            var protectionGroup = allAgentConfig.ProtectionGroups.Single(pg => pg.Id == transferRequest.ProtectionGroupId);

            // The configuration read here is changed below and becomes the job's
            // TransferConfiguration. Deduplication stays on only if it was already true and the
            // processors' cores add up to at least the O3E minimum; two processors of 4 cores give
            // 8, which is compared with that constant. Missing metadata or processor data turns it
            // off.
            var transferConfiguration = agent.Configuration.OfTransfer.Get();

            //Check if client side deduplication is possible
            transferConfiguration.ClientSideDeduplication = transferConfiguration.ClientSideDeduplication == true
                && agentMetadata != null
                && agentMetadata.Processors != null
                && agentMetadata.Processors.Sum(p => p.NumberOfCores) >= O3EConstants.MinimumNumberOfCoresForClientSideDeduplication;

            // A virtual machine agent takes its stream limit from its host server agent, while a
            // server agent uses its own settings; other agents skip this block.
            var esxVirtualMachineProtectedAgent = agent as IEsxVirtualMachineAgent;
            var hypervisorProtectedAgent = agent as IEsxServerAgent;
            if (esxVirtualMachineProtectedAgent != null || hypervisorProtectedAgent != null)
            {
                // When the server cast fails, the virtual machine cast must have succeeded, given
                // the check above.
                var esxServerAgent = hypervisorProtectedAgent ?? esxVirtualMachineProtectedAgent.EsxServerAgent;
                if (esxServerAgent != null)
                {
                    // If a virtual machine has no host server agent, the configured stream count
                    // is left as it is.
                    transferConfiguration.MaxConcurrentStreams = esxServerAgent.Configuration.EsxServerProtectionSettings.Get().MaxConcurrentStreams;
                }

                var preferredTransport = _vsphereService.GetPreferredTransport(transferRequest.AgentId);
                if (preferredTransport != null)
                {
                    // The preferred transport is a colon-separated list of modes, and the stream
                    // count is clamped only when none of them is exactly 'nbd'. For 'hotadd:san'
                    // with 4 streams the count drops to 1, while 'san:nbd' keeps 4, and a null
                    // transport leaves it unchanged.
                    var preferredTransports = preferredTransport.Split(':');
                    if (!preferredTransports.Any(x => x == "nbd") && transferConfiguration.MaxConcurrentStreams > 1)
                    {
                        _logger.Warn("Current transport modes '{0}' are not support count of concurrent streams more than 1", preferredTransport);
                        _logger.Warn("Count of concurrent streams are set to 1");
                        transferConfiguration.MaxConcurrentStreams = 1;
                    }
                }
            }

            // Only quotas in the Enabled state are copied, and missing metadata gives an empty
            // collection. A missing nightly transaction id becomes Guid.Empty, and each request
            // gets a new key. StorageConfiguration is read from the agent configuration again
            // here. JobStartsCount is one less than the retry number: RetryNumber 3 gives 2, while
            // 0 or 1 gives 0.
            var transferJobRequest = new TransferJobRequest
            {
                AgentIds = new AgentIdsCollection { transferRequest.AgentId },
                VolumeNames = transferRequest.VolumeNames,
                TransferredVolumes = new VolumeNameCollection(transferRequest.TransferredVolumes),
                DependentVolumeNames = protectionGroup.VolumeNames.AsVolumeNames(),
                EnabledDiskQuotas = agentMetadata == null
                    ? new QuotaSettingsCollection()
                    : new QuotaSettingsCollection(
                        agentMetadata.Volumes.Where(v => v.Quota != null && v.Quota.State == QuotaState.Enabled)
                            .Select(v => v.Quota)
                            .ToList()),
                IsForced = transferRequest.IsForced,
                IsBaseImage = transferRequest.IsBaseImage,
                LogTruncationTargets = transferRequest.LogTruncationTargets,
                NightlyJobTransactionId = transferRequest.NightlyJobTransactionId ?? Guid.Empty,
                Key = ConvertExtensions.GenerateKey(),
                ProtectionGroupId = transferRequest.ProtectionGroupId,
                TransferConfiguration = transferConfiguration,
                StorageConfiguration = agent.Configuration.OfProtection.Get().StorageConfiguration,
                JobStartsCount = transferRequest.RetryNumber > 0 ? Convert.ToUInt32(transferRequest.RetryNumber) - 1 : 0
            };

            // These writes go to the objects just placed on the job request, so for this request
            // they replace the repository id and cloud setting read from the agent configuration.
            if (transferRequest.IsCloud)
            {
                transferJobRequest.StorageConfiguration.RepositoryId = TransferServiceConstants.CloudRepositoryId;
                transferJobRequest.TransferConfiguration.EnableCloudTransfer = true;
            }

            return transferJobRequest;
        }

        /// <summary>
        /// Used for the stream-clamp warnings above.
        /// </summary>
        private static readonly Replay.Logging.ILogger _logger = Replay.Logging.LoggerFactory.Instance.GetCurrentClassLogger();
    }
}
