using System;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A virtual machine that an export made on its target, opened again (disposing it closes the connection to the
    /// target, not the machine).
    /// </summary>
    public interface IVirtualMachine : IDisposable
    {
        /// <summary>
        /// Removes the machine with its disks and settings from the target.
        /// </summary>
        void Remove();
    }
}
