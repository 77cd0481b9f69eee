/*
 * Declares the single operation that forces log truncation for a protected agent. By default it
 * targets both the SQL and the Exchange logs.
 */
using Replay.Common.Contracts.Transfer;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Transfer;

namespace Replay.Core.Contracts.LogTruncation
{
    public interface ILogTruncationService
    {
        void ForceLogTruncation(IProtectedAgent agent, TargetComponentTypes target = TargetComponentTypes.Sql | TargetComponentTypes.Exchange);
    }
}
