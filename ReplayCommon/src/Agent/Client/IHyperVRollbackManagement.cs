using System.Threading.Tasks;
using Replay.Agent.Contracts.HyperV.Rollback;
using Replay.Agent.Contracts.Rollback;

namespace Replay.Agent.Client
{
    /// <summary>
    /// Rollback calls of the agent on a Hyper-V host for one of its virtual machines (addressed by its machine id).
    /// </summary>
    public interface IHyperVRollbackManagement
    {
        void CancelRollback(string arg0);
        void DeterminateAutomaticallyAcquiringReplayEngineAddress();
        RollbackMountDismountStatus GetRollbackMountDismountStatus(string arg0);
        Task StartRollback(HyperVStartRollbackRequest arg0);
    }
}
