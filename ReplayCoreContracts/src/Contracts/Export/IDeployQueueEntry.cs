using System;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Cloud.Deployment;

namespace Replay.Core.Contracts.Export
{
    /// <summary>
    /// A deploy of an exported machine to the cloud, waiting in or run from the deploy queue.
    /// </summary>
    public interface IDeployQueueEntry
    {
        DeployCloudVirtualMachineJobRequest DeployCloudVirtualMachineJobRequest { get; }

        Guid Id { get; }

        IBackgroundJob DeployCloudVirtualMachineJob { get; }

        void StartDeploy();

        void Cancel();
    }
}
