/*
 * Registers the agent replication job manager as a host service; it adds no members beyond those
 * of IService.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Implementation.Replication.Jobs
{
    public interface IAgentReplicationJobManager : IService
    {
    }
}
