/*
 * Builds transfer plans for every protected agent keyed by agent id, for a single agent, or as a
 * retrying plan for one request capped by maxRetries.
 */
using System;
using System.Collections.Generic;

using Replay.Core.Contracts.Transfer;

namespace Replay.Core.Implementation.Transfer.Scheduling.Planning.Contracts
{
    public interface IPlansFactory
    {
        IDictionary<Guid, IEnumerable<ITransfersPlan>> CreatePlansForProtectedAgents();
        IEnumerable<ITransfersPlan> CreatePlansForAgentWithId(Guid agentId);
        ITransfersPlan CreateRetryingPlan(TransferRequest request, Int32 maxRetries);
    }
}
