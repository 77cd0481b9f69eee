/*
 * Each CreateVirtualStandbyValidator call builds a new helper and hands it the same agents
 * provider and white-labeling service. Because the helper reads protected agents when it
 * validates, every helper sees the agents as they are at that moment.
 */
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Implementation.Export.Validation.VirtualStandbyLocation
{
    public class VirtualStandbyValidationHelperFactory : IVirtualStandbyValidationHelperFactory
    {
        private readonly IAgentsProvider _agentsProvider;
        private readonly IWhiteLabelingService _whiteLabelingService;

        public VirtualStandbyValidationHelperFactory(IAgentsProvider agentsProvider, IWhiteLabelingService whiteLabelingService)
        {
            _agentsProvider = agentsProvider;
            _whiteLabelingService = whiteLabelingService;
        }

        public IVirtualStandbyValidationHelper CreateVirtualStandbyValidator()
        {
            return new VirtualStandbyValidationHelper(_agentsProvider, _whiteLabelingService);
        }
    }
}
