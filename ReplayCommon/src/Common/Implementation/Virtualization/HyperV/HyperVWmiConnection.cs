/*
 * Bundles the host name, the Hyper-V version and the WMI scope, all set once in the constructor.
 * HyperVHelper and the virtual machine code read them to choose and run their queries.
 */
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
    public class HyperVWmiConnection : IHyperVWmiConnection
    {
        public HyperVWmiConnection(string hostName, HyperVVersion version, IHyperVWmiScope wmi)
        {
            HostName = hostName;
            Version = version;
            Wmi = wmi;
        }

        public string HostName { get; private set; }

        public HyperVVersion Version { get; private set; }

        public IHyperVWmiScope Wmi { get; private set; }
    }
}
