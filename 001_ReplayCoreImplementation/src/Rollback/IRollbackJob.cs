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
    /// A restore of a recovery point to a machine, as other jobs and the queue see it.
    /// </summary>
    public interface IRollbackJob : IParentBackgroundJob
    {
        new RollbackJobRequest Request { get; }

        /// <summary>
        /// The machine being written to.
        /// </summary>
        Guid CurrentAgentId { get; }

        /// <summary>
        /// The volume images the restore reads, which must not be deleted meanwhile.
        /// </summary>
        IEnumerable<string> UsedVolumeImagesIds { get; }

        StartRollbackRequest StartRollbackRequest { get; }

        string RrcIpAddress { get; }

        /// <summary>
        /// The client of the agent on the machine being written to, once the restore has reached it.
        /// </summary>
        Replay.Core.Contracts.Agents.IAgentClient AgentClient { get; }
    }
}
