using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Implementation.Virtualization.HyperV.HyperVAgent
{
    /// <summary>
    /// A virtual machine on a Hyper-V host reached through the agent there: its disks.
    /// </summary>
    public interface IRemoteHyperVWmiVirtualMachine : IHyperVWmiVirtualMachine
    {
        /// <summary>
        /// The folder of the machine's files.
        /// </summary>
        string VirtualMachineLocation { get; }

        /// <summary>
        /// Attaches to the machine whose BIOS serial number is given.
        /// </summary>
        void Attach(string biosSerialNumber);

        IRemoteHyperVVirtualDisk CreateVirtualDisk(string filePath, ulong size, int bytesPerSector, bool isFixedSize);

        void AttachVirtualDisk(string filePath, VirtualMachineStorageController controller);

        void DetachVirtualDisk(string filePath, bool throwIfNotAttached);

        void DeleteVirtualDiskFile(string filePath, bool throwIfMissing);
    }
}
