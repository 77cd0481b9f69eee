/*
 * Read-only facts about a plan: whether it is paused, its action type, and the request it serves.
 */
using Replay.Core.Contracts.Transfer;

namespace Replay.Core.Implementation.Transfer.Scheduling.Planning.Contracts
{
    public interface ITransfersPlanInfo
    {
        bool IsPaused { get; }
        ActionType ActionType { get; }
        TransferRequest Request { get; }
    }
}
