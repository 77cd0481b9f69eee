/*
 * Checks a VMware ESXi export target through vCenter before exporting. The name must be non-empty
 * and at most 80 characters. No machine with that name may already exist at the given datacenter,
 * compute resource, datastore and resource pool. The server's own location check must pass. The
 * chosen datastore must be in normal mode and have at least 10 MB free.
 */
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Validation;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation.Utilities.Storage;
using Replay.Localization.Base.Contracts;
using System.Linq;

namespace Replay.Core.Implementation.Export.Validation.ExportLocation
{
    public class VmwareEsxVirtualMachineLocationValidator : ValidatorBase
    {
        private readonly Common.Contracts.Virtualization.VmwareEsxVirtualMachineLocation _exportLocation;
        private readonly IVSphereService _vsphereService;

        public VmwareEsxVirtualMachineLocationValidator(Common.Contracts.Virtualization.VmwareEsxVirtualMachineLocation exportLocation, IVSphereService vsphereService)
        {
            _exportLocation = exportLocation;
            _vsphereService = vsphereService;
        }

        public override void Validate()
        {
            // A null name is rejected here together with an empty one.
            if(string.IsNullOrEmpty(_exportLocation.Name))
            {
                throw new ExportException(ExportLocalization.VirtualMachineNameNotSpecified);
            }

            const uint MAX_ESX_VM_NAME_LENGTH = 80;

            if (_exportLocation.Name.Length > MAX_ESX_VM_NAME_LENGTH)
            {
                var message = SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.EsxNameIsTooLong, MAX_ESX_VM_NAME_LENGTH);
                throw new ExportException(message);
            }

            // Copies the identifiers into the ESXi location type that the server lookups expect.
            var esxLocation = new EsxVirtualMachineLocation {
                 ComputeResourceId = this._exportLocation.ComputeResourceId,
                 DatacenterId = this._exportLocation.DatacenterId,
                 DatastoreId = this._exportLocation.DatastoreId,
                 Name = this._exportLocation.Name,
                 ResourcePoolId = this._exportLocation.ResourcePoolId
            };

            var esxServer = _vsphereService.GetEsxServer(_exportLocation.VcenterHost, _exportLocation.VcenterPort, _exportLocation.UserName, _exportLocation.Password) as IEsxServerInternal;
            // The status check is skipped, so a machine in any state at this location counts as a
            // conflict.
            var vm = esxServer.FindVM(esxLocation, checkStatus: false);
            if (vm != null)
            {
                throw new InvalidVMLocationException(SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.ESXLocationAlreadyExists));
            }

            // The server validates the identifiers before they are navigated below.
            esxServer.ValidateEsxVirtualMachineLocation(esxLocation);

            // First throws if any identifier has no match, so datacenter, compute resource and
            // datastore must all resolve.
            var selectedDatastore = esxServer.Datacenters.First(dc => dc.Id == esxLocation.DatacenterId)
                .ComputeResources.First(cr => cr.Id == esxLocation.ComputeResourceId)
                .Datastores.First(ds => ds.Id == esxLocation.DatastoreId);

            if(selectedDatastore.MaintenanceMode != MaintenanceMode.Normal)
            {
                var message = SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.DataStoreIsInMaintenance, selectedDatastore.Name);
                throw new ExportException(message);
            }

            const uint minFreeSpaceMb = 10;

            // The limit is 10 × 1024 × 1024 = 10,485,760 bytes. The message shows free space in
            // whole megabytes, so 5,000,000 bytes is shown as 4 MB.
            if (selectedDatastore.FreeSpace < minFreeSpaceMb * 1024 * 1024)
            {
                var message = SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.NoFreeSpaceOnDatastore, selectedDatastore.Name, selectedDatastore.FreeSpace / 1024 / 1024, minFreeSpaceMb);
                throw new ExportException(message);
            }
        }
    }
}
