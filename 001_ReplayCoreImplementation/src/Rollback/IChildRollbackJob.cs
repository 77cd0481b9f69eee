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
    /// The child job of a restore that follows the agent's restore of one volume or disk.
    /// </summary>
    public interface IChildRollbackJob : IChildBackgroundJob
    {
    }
}
