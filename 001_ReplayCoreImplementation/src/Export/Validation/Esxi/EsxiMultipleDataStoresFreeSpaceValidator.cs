/*
 * Free-space check for ESXi exports whose disks are spread over several datastores through the
 * disk-to-datastore mappings. Each distinct mapped datastore becomes a target. For each target it
 * reports how much an existing VM with the same name already occupies there and which volume
 * images land on it. It relies on the connection and sizing rules of
 * EsxiDataStoreFreeSpaceValidatorBase.
 */
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation.Utilities.Storage;
namespace Replay.Core.Implementation.Export.Validation.Esxi
{
	public sealed class EsxiMultipleDataStoresFreeSpaceValidator : EsxiDataStoreFreeSpaceValidatorBase
	{
		/// <summary>
		/// Distinct, so a datastore that holds three disks is checked only once.
		/// </summary>
		protected override IEnumerable<string> TargetPaths => (from dm in base.Location.DiskStorageMappings
			select dm.DatastoreId).Distinct();
		public EsxiMultipleDataStoresFreeSpaceValidator(IEnumerable<IVolumeImage> volumeImages, IFreeSpaceRetriever freeSpaceRetriever, VmwareEsxVirtualMachineLocation location, IVSphereService vsphereService) : base(volumeImages, freeSpaceRetriever, location, vsphereService)
		{
		}
		/// <summary>
		/// Looks for a VM at this location with targetPath as its datastore and returns 0 when none
		/// is found.
		/// </summary>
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
			EsxStorageInfo storageInfo = iEsxVirtualMachine.GetStorageInfo();
			// Only the VM's usage on this one datastore counts; the result is 0 when the VM has no
			// usage entry for it.
			EsxUsageOnDatastoreInfo esxUsageOnDatastoreInfo = storageInfo.UsageOnDatastores.FirstOrDefault((EsxUsageOnDatastoreInfo uod) => uod.DatastoreId == targetPath);
			ulong result;
			if (esxUsageOnDatastoreInfo != null)
			{
				result = esxUsageOnDatastoreInfo.VirtualMachineSize;
				return result;
			}
			result = 0uL;
			return result;
		}
		/// <summary>
		/// Collects the images whose disk numbers include any disk mapped to targetPath, each once
		/// and in first-seen order. Example: disks 0 and 1 are on "ds1" and one volume spans both,
		/// so that volume is returned once. A volume that also spans a disk on "ds2" is returned
		/// for both datastores.
		/// </summary>
		protected override IEnumerable<IVolumeImage> FilterVolumeImagesByTargetPath(IEnumerable<IVolumeImage> volumeImages, string targetPath)
		{
			IEnumerable<uint> enumerable = (from dsm in base.Location.DiskStorageMappings
				where dsm.DatastoreId == targetPath
				select dsm.DiskNumber).Distinct();
			List<IVolumeImage> list = new List<IVolumeImage>();
			using (IEnumerator<uint> enumerator = enumerable.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					uint disk = enumerator.Current;
					List<IVolumeImage> list2 = volumeImages.Where((IVolumeImage vi) => vi.VolumeMetadata.DiskNumbers.Contains(disk)).ToList();
					foreach (IVolumeImage item in list2)
					{
						if (!list.Contains(item))
						{
							list.Add(item);
						}
					}
				}
			}
			return list;
		}
	}
}
