/*
 * Adds agents to or removes them from scheduling, reacts to schedule changes, and starts or stops
 * retrying a given transfer request.
 */
using System;
using Replay.Core.Contracts.Transfer;

namespace Replay.Core.Implementation.Transfer.Scheduling
{
    public interface ITransferScheduler : IDisposable
    {
        void AddAgentToScheduling(Guid agentId);
        void DeleteAgentFromScheduling(Guid agentId);
        void ChangeAgentScheduling(Guid agentId);
        void StartRetrying(TransferRequest request);
        void StopRetrying(TransferRequest request);
    }
}
