using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
    /// <summary>
    /// A WMI connection to the Hyper-V namespace of a host, of the version the host has.
    /// </summary>
    public interface IHyperVWmiConnection
    {
        string HostName { get; }

        /// <summary>The Hyper-V WMI version of the host; Unavailable when Hyper-V can't be reached there.</summary>
        HyperVVersion Version { get; }

        IHyperVWmiScope Wmi { get; }
    }
}
