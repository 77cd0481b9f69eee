using System.Threading;
using Replay.Common.VddkApi.Contracts;

namespace Replay.Core.Implementation.VSphere.DiskVolumes
{
    /// <summary>
    /// Creates readers/writers of the virtual disks of ESXi virtual machines.
    /// </summary>
    public interface IEsxVirtualDiskReaderWriterFactory
    {
        /// <summary>
        /// A reader/writer on the virtual disk library of the machine's client.
        /// </summary>
        IEsxVirtualDiskReaderWriter CreateVirtualDiskReaderWriter(VimApi.VirtualDisk virtualDisk, IEsxVirtualMachineClient esxVirtualMachineClient, bool isReadOnly, string preferredTransport, CancellationToken cancellationToken);

        /// <summary>
        /// A reader/writer on the given virtual disk library.
        /// </summary>
        IEsxVirtualDiskReaderWriter CreateVirtualDiskReaderWriter(IVddkApi vddkApi, VimApi.VirtualDisk virtualDisk, IEsxVirtualMachineClient esxVirtualMachineClient, bool isReadOnly, string preferredTransport, CancellationToken cancellationToken);
    }
}
