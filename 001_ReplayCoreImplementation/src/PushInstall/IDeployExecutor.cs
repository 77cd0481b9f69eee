using System;
using Replay.Core.Contracts.PushInstall;

namespace Replay.Core.Implementation.PushInstall
{
    /// <summary>
    /// Deploys the agent to one machine (Windows or Linux) and reports its progress.
    /// </summary>
    public interface IDeployExecutor : IDisposable
    {
        event EventHandler<DeployStatusEventArgs> StatusUpdated;

        void UpdateStatus(DeployStatus newStatus);

        void Deploy(DeployParameters parameters);
    }
}
