using System;

namespace Replay.Common.Implementation.Virtualization.HyperV.HyperVAgent
{
    /// <summary>
    /// Connects to the agent the Core runs on a Hyper-V host.
    /// </summary>
    public interface IRemoteHyperVAgentFactory
    {
        IRemoteHyperVAgent Create(string hyperVServerAddress, string userName, string password, uint port, Version coreVersion, bool upgradeIfOutdated, bool shutdownOnDispose);
    }
}
