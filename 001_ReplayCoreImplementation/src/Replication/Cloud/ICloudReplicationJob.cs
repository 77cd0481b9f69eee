/*
 * Declares a parent background job that exposes the Guid of the agent it belongs to.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication.Cloud;
using Replay.ServiceHost.Contracts.Services;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.Replication.Cloud
{
    public interface ICloudReplicationJob : IParentBackgroundJob
    {
        Guid AgentId { get; }
    }
}
