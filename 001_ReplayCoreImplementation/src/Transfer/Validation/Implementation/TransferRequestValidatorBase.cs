/*
 * Shared base for transfer validators: it holds the request and agents provider given to each
 * validator, plus one static logger that all derived validators share.
 */
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Validation;
using Replay.Logging;

namespace Replay.Core.Implementation.Transfer.Validation.Implementation 
{
    public abstract class TransferRequestValidatorBase : ValidatorBase
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly TransferRequest _request;
        private readonly IAgentsProvider _agentsProvider;

        protected TransferRequestValidatorBase(TransferRequest request, IAgentsProvider agentsProvider)
        {
            _request = request;
            _agentsProvider = agentsProvider;
        }

        protected static ILogger Logger => _logger;
        /// <summary>
        /// Derived validators get the same request object, so changes one validator makes to it are
        /// visible to the others.
        /// </summary>
        protected TransferRequest Request => _request;
        protected IAgentsProvider AgentsProvider => _agentsProvider;
    }
}
