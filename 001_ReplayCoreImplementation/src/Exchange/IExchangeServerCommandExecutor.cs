/*
 * Declares synchronous start and stop commands with identical parameters: agent and job Guids, an
 * IAgentClient, and a cancellation token.
 */
using Replay.Core.Contracts.Agents;
using System;
using System.Threading;

namespace Replay.Core.Implementation.Exchange
{
    public interface IExchangeServerCommandExecutor
    {
        void StartExchangeServer(Guid agentId, Guid jobId, IAgentClient agentClient, CancellationToken cancellationToken);

        void StopExchangeServer(Guid agentId, Guid jobId, IAgentClient agentClient, CancellationToken cancellationToken);
    }
}
