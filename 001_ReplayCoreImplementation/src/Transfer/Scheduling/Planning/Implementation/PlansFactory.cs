/*
 * Builds the scheduler's plans from the machines the agents provider lists as protected. Each
 * request the requests factory makes for a machine gets one IntervalRequestPlan, with its own
 * config reading helper. A failed request gets a RetryingPlan. The dictionary form maps each
 * machine id to that machine's plans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.Transfer.Scheduling.Planning.Contracts;

namespace Replay.Core.Implementation.Transfer.Scheduling.Planning.Implementation
{
    /// <summary>
    /// Makes the plans of the transfer scheduler: one interval plan per protection group of each
    /// protected machine, and the retrying plan of a failed transfer.
    /// </summary>
    public class PlansFactory : IPlansFactory
    {
        private readonly IAgentsProvider _agentsProvider;
        private readonly ITransferRequestsFactory _transferRequestsFactory;
        private readonly IConfigReadingHelperFactory _configReadingHelperFactory;

        public PlansFactory(IAgentsProvider agentsProvider, ITransferRequestsFactory transferRequestsFactory, IConfigReadingHelperFactory configReadingHelperFactory)
        {
            _agentsProvider = agentsProvider;
            _transferRequestsFactory = transferRequestsFactory;
            _configReadingHelperFactory = configReadingHelperFactory;
        }

        public IDictionary<Guid, IEnumerable<ITransfersPlan>> CreatePlansForProtectedAgents()
        {
            return _agentsProvider.ProtectedAgents.Values.ToDictionary(agent => agent.Id, CreatePlansFor);
        }

        public IEnumerable<ITransfersPlan> CreatePlansForAgentWithId(Guid agentId)
        {
            IProtectedAgent agent;
            // An unknown id gives an empty sequence rather than an error, so callers need no check
            // first.
            return _agentsProvider.ProtectedAgents.TryGetValue(agentId, out agent)
                ? CreatePlansFor(agent)
                : Enumerable.Empty<ITransfersPlan>();
        }

        public ITransfersPlan CreateRetryingPlan(TransferRequest request, int maxRetries)
        {
            // RetryingPlan sets RetryNumber on the request it holds, which here is the object
            // returned by Clone, not the caller's request.
            return new RetryingPlan(request.Clone(), maxRetries);
        }

        private IEnumerable<ITransfersPlan> CreatePlansFor(IProtectedAgent agent)
        {
            // ToList builds the plans once, so enumerating the result twice does not create new
            // plans or new helpers.
            return _transferRequestsFactory.CreateFor(agent)
                .Select(request => (ITransfersPlan)new IntervalRequestPlan(request, _configReadingHelperFactory.CreateFor(request)))
                .ToList();
        }
    }
}
