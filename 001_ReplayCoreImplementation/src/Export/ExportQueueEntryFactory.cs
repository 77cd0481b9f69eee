/*
 * Builds queue entries, passing its injected services to each new export or deploy entry along
 * with the calling queue service and the request. Each call returns a new instance, and the
 * factory holds no per-entry state.
 */
using Replay.Common.Implementation.NetworkAccess;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Export;
using Replay.Core.Implementation.Agents;
using Replay.Core.Contracts.Cloud.Deployment;

namespace Replay.Core.Implementation.Export
{
    public class ExportQueueEntryFactory : IExportQueueEntryFactory
    {
        private readonly IBackgroundJobService _backgroundJobService;
        private readonly IEventGenerator _eventGenerator;
        private readonly INetworkShareMapper _networkShareMapper;
        private readonly IAgentNameSelector _agentNameSelector;

        public ExportQueueEntryFactory(IBackgroundJobService backgroundJobService, IEventGenerator eventGenerator,
            INetworkShareMapper networkShareMapper, IAgentNameSelector agentNameSelector)
        {
            _backgroundJobService = backgroundJobService;
            _eventGenerator = eventGenerator;
            _networkShareMapper = networkShareMapper;
            _agentNameSelector = agentNameSelector;
        }

        /// <summary>
        /// The queue service passed in becomes the entry's owner, which the entry uses to report
        /// completion and to look up agent display names.
        /// </summary>
        public IExportQueueEntry CreateExportQueueEntry(IExportQueueService service, ExportJobRequest exportJobRequest)
        {
            return new ExportQueueEntry(service, exportJobRequest, _backgroundJobService, _eventGenerator,
                _networkShareMapper, _agentNameSelector);
        }
        /// <summary>
        /// Deploy entries get the background job service, event generator and queue service, but
        /// not the share mapper or agent name selector.
        /// </summary>
        public IDeployQueueEntry CreateDeployQueueEntry(IExportQueueService service,
            DeployCloudVirtualMachineJobRequest deployCloudVirtualMachineJobRequest)
        {
            return new DeployQueueEntry(_backgroundJobService, _eventGenerator, service, deployCloudVirtualMachineJobRequest);
        }
    }
}
