using System.Threading;
using Replay.Core.Contracts.Rollback;

namespace Replay.Core.Contracts.HyperV.Agents
{
    /// <summary>
    /// The rollback steps that a Hyper-V agent client takes before and after the rollback itself.
    /// </summary>
    public interface IHyperVRollbackAgentClient
    {
        void InitRollback(RollbackJobRequest rollbackRequest, CancellationToken cancellationToken);

        void FinalizeRollback();
    }
}
