/*
 * Makes transfer requests for many agents, for one agent, or for a single protection group of one
 * agent, the last returning a single request.
 */
using System;
using System.Collections.Generic;

using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Transfer;

namespace Replay.Core.Implementation.Transfer.Scheduling.Planning.Contracts
{
    public interface ITransferRequestsFactory
    {
        IEnumerable<TransferRequest> CreateFor(IEnumerable<IProtectedAgent> agents);
        IEnumerable<TransferRequest> CreateFor(IProtectedAgent agent);
        TransferRequest Create(IProtectedAgent agent, Guid protectionGroupId);
    }
}
