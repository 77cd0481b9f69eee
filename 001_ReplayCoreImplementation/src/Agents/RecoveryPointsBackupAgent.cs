using System;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.Agents
{
    /// <summary>
    /// A machine known only from the recovery points of a backup (archive) the Core reads; it has
    /// no agent to talk to and is not listed among the machines of the Core.
    /// </summary>
    public class RecoveryPointsBackupAgent : RecoveryPointsAgent, IRecoveryPointsBackupAgent
    {
        public RecoveryPointsBackupAgent(Guid agentId) : base(agentId)
        {
        }

        public RecoveryPointsBackupAgent(AgentRecoveryPointsInfo agentRecoveryPointsInfo) : base(agentRecoveryPointsInfo)
        {
        }

        public override AgentType AgentType => AgentType.RecoveryPointsBackup;

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
