/*
 * Free-space check for ESXi exports that write every disk to a single datastore. Under
 * ManualPerDisk the one target is the configured datastore. Otherwise it is the datastore
 * EsxDataStoreSelector picks from current free space and the expected export size. Current usage
 * is the total size reported for an existing VM found at that location.
 */
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Common.Implementation.Virtualization.ESXi;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation.Utilities.Storage;
namespace Replay.Core.Implementation.Export.Validation.Esxi
{
	public sealed class EsxiSingleDataStoreFreeSpaceValidator : EsxiDataStoreFreeSpaceValidatorBase
	{
		protected override IEnumerable<string> TargetPaths
		{
			get
			{
				// This is an iterator body, so it runs again each time TargetPaths is enumerated,
				// including a new connection and selection under other policies.
				yield return base.Location.AllocationPolicy == VmwareEsxDiskAllocation.ManualPerDisk ? base.Location.DatastoreId : GetDatastoreForAutomaticAllocation();
			}
		}
		public EsxiSingleDataStoreFreeSpaceValidator(IEnumerable<IVolumeImage> volumeImages, IFreeSpaceRetriever freeSpaceRetriever, VmwareEsxVirtualMachineLocation location, IVSphereService vsphereService) : base(volumeImages, freeSpaceRetriever, location, vsphereService)
		{
		}
		protected override ulong GetVirtualMachineCurrentSize(string targetPath)
		{
			EsxVirtualMachineLocation target = new EsxVirtualMachineLocation
			{
				ComputeResourceId = base.Location.ComputeResourceId,
				DatacenterId = base.Location.DatacenterId,
				ResourcePoolId = base.Location.ResourcePoolId,
				DatastoreId = targetPath,
				Name = base.Location.Name,
				VirtualMachineVersion = base.Location.VirtualMachineVersion
			};
			IEsxServerInternal esxServer = Connect();
			IEsxVirtualMachine iEsxVirtualMachine = esxServer.FindVM(target, false);
			if (iEsxVirtualMachine == null)
			{
				return 0uL;
			}
			// Uses the whole-VM size from the summary rather than the usage on one datastore; the
			// check above returns 0 when no VM is found.
			return iEsxVirtualMachine.GetSummary(false).Size;
		}
		private string GetDatastoreForAutomaticAllocation()
		{
			IEsxServerInternal esxServerInternal = Connect();
			List<IEsxDatastore> datastores = esxServerInternal.Datacenters.First((IEsxDatacenter dc) => dc.Id == base.Location.DatacenterId).ComputeResources.First((IEsxComputeResource cr) => cr.Id == base.Location.ComputeResourceId).Datastores.ToList();
			// The expected size comes from the base class with both arguments null. It feeds the
			// selector together with each datastore's free space and the configured datastore id.
			ulong exportExpectedSize = GetExportExpectedSize(null, null);
			Dictionary<IEsxDatastore, ulong> dataStoresWithFreeSize = datastores.ToDictionary((IEsxDatastore ds) => ds, (IEsxDatastore ds) => ds.FreeSpace);
			return EsxDataStoreSelector.GetDataStoreId(0u, base.Location.DatastoreId, exportExpectedSize, base.Location, dataStoresWithFreeSize);
		}
	}
}
