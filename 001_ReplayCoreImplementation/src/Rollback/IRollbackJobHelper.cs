/*
 * Declares two steps of a restore that work through an agent client: filling the agent's start
 * request and fetching a log.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Replay.Agent.Contracts.CoreCallback;
using Replay.Agent.Contracts.Rollback;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Oracle;
using Replay.Common.Contracts.Rollback;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollback;
using Replay.Core.Implementation.BackgroundJobs;

namespace Replay.Core.Implementation.Rollback
{
    /// <summary>
    /// Builds the agent's part of a restore from the Core's request.
    /// </summary>
    public interface IRollbackJobHelper
    {
        /// <summary>
        /// Fills the StartRollbackRequest passed in, in place, from the job id, the request, the
        /// recovery point and the callback configuration.
        /// </summary>
        void FillRollbackRequest(Guid jobId, RollbackJobRequest request, StartRollbackRequest rollbackRequest, IAgentClient agentClient, IRecoveryPoint recoveryPoint, CoreCallbackServiceConfiguration callbackConfiguration);

        /// <summary>
        /// Needs only the request and the agent client, and returns nothing to the caller.
        /// </summary>
        void GetBmrAgentLog(RollbackJobRequest request, IAgentClient agentClient);
    }
}
