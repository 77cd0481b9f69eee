// Stand-in for the connection to the agent the Core runs on a Hyper-V host (the virtual appliance's hypervisor). That agent
// and its host can't be had here: every connection is refused.
namespace Replay.Common.Implementation.Virtualization.HyperV.HyperVAgent
{
    using System;
    using System.Globalization;

    public class RemoteHyperVAgentFactory : IRemoteHyperVAgentFactory
    {
        public IRemoteHyperVAgent Create(string hyperVServerAddress, string userName, string password, uint port, Version coreVersion, bool upgradeIfOutdated, bool shutdownOnDispose)
        {
            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "The Hyper-V host agent on '{0}:{1}' can't be reached", hyperVServerAddress, port));
        }
    }
}
