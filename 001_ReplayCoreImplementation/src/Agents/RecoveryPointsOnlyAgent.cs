/*
 * Concrete recovery-points-only agent that passes either an id or a recovery points info record to
 * the base class, which does all the work, and reports its type as RecoveryPointsOnly.
 * Implementing IRecoveryPointsOnlyAgent is what lets the base change handler accept it as a
 * sender.
 */
using System;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Metadata.Sql.Base;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.StatusSummary;
using Replay.Core.Contracts.Utilities;

namespace Replay.Core.Implementation.Agents
{
    public class RecoveryPointsOnlyAgent : RecoveryPointsAgent, IRecoveryPointsOnlyAgent
    {
        public RecoveryPointsOnlyAgent(Guid agentId) : base(agentId)
        {
        }

        public RecoveryPointsOnlyAgent(AgentRecoveryPointsInfo agentRecoveryPointsInfo) : base(agentRecoveryPointsInfo)
        {
        }

        public override AgentType AgentType => AgentType.RecoveryPointsOnly;

        /// <summary>
        /// Adds nothing to the base disposal, which detaches the configuration change handler.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
