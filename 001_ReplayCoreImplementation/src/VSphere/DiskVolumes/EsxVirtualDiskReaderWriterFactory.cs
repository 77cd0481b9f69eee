using System.Threading;
using Replay.Common.Implementation.Virtualization.Vmdk;
using Replay.Common.VddkApi.Contracts;
using Replay.Core.Contracts.VSphere;

namespace Replay.Core.Implementation.VSphere.DiskVolumes
{
    /// <summary>
    /// Creates <see cref="EsxVirtualDiskReaderWriter"/> objects.
    /// </summary>
    public class EsxVirtualDiskReaderWriterFactory : IEsxVirtualDiskReaderWriterFactory
    {
        private readonly IVmdkVirtualDiskFactory _vmdkVirtualDiskFactory;
        private readonly IVSphereService _vsphereService;

        public EsxVirtualDiskReaderWriterFactory(IVmdkVirtualDiskFactory vmdkVirtualDiskFactory, IVSphereService vsphereService)
        {
            _vmdkVirtualDiskFactory = vmdkVirtualDiskFactory;
            _vsphereService = vsphereService;
        }

        public IEsxVirtualDiskReaderWriter CreateVirtualDiskReaderWriter(VimApi.VirtualDisk virtualDisk, IEsxVirtualMachineClient esxVirtualMachineClient, bool isReadOnly, string preferredTransport, CancellationToken cancellationToken)
        {
            return new EsxVirtualDiskReaderWriter(_vmdkVirtualDiskFactory, _vsphereService, virtualDisk, esxVirtualMachineClient, isReadOnly, preferredTransport, cancellationToken);
        }

        public IEsxVirtualDiskReaderWriter CreateVirtualDiskReaderWriter(IVddkApi vddkApi, VimApi.VirtualDisk virtualDisk, IEsxVirtualMachineClient esxVirtualMachineClient, bool isReadOnly, string preferredTransport, CancellationToken cancellationToken)
        {
            return new EsxVirtualDiskReaderWriter(_vmdkVirtualDiskFactory, _vsphereService, virtualDisk, vddkApi, esxVirtualMachineClient, isReadOnly, preferredTransport, cancellationToken);
        }
    }
}
