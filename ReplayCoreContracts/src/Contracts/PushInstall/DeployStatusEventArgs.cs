using System;

namespace Replay.Core.Contracts.PushInstall
{
    /// <summary>
    /// A new progress message of an agent deploy.
    /// </summary>
    public class DeployStatusEventArgs : EventArgs
    {
        public DeployStatusEventArgs(DeployStatus deployStatus)
        {
            DeployStatus = deployStatus;
        }

        public DeployStatus DeployStatus { get; private set; }
    }
}
