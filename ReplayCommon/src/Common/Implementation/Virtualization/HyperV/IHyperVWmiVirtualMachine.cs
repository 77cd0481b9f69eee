using System;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
    /// <summary>
    /// A virtual machine on a Hyper-V host, driven through the host's WMI virtualization provider.
    /// </summary>
    public interface IHyperVWmiVirtualMachine : IDisposable
    {
        /// <summary>
        /// Creates the virtual machine (when it does not exist yet) with its files under
        /// <paramref name="virtualDisksLocation"/>, and attaches this wrapper to it.
        /// </summary>
        void InitializeAndAttach(string name, string description, string virtualDisksLocation);

        /// <summary>
        /// Adds a network adapter connected to the named virtual switch (none when the name is empty).
        /// </summary>
        void AddNetworkAdapter(string switchName);
    }
}
