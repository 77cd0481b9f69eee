/*
 * Shared ESXi part of the export free-space check. It keeps the target VM location, opens a
 * vSphere connection from the location's vCenter host, port and credentials, and supplies
 * datastore display names and per-image sizes to the overrides declared in
 * VirtualMachineFreeSpaceValidatorBase. The subclasses below decide which datastores are checked.
 */
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation.Export.Validation.MachineSettings;
using Replay.Core.Implementation.Utilities.Storage;
namespace Replay.Core.Implementation.Export.Validation.Esxi
{
	public abstract class EsxiDataStoreFreeSpaceValidatorBase : VirtualMachineFreeSpaceValidatorBase
	{
		private readonly IVSphereService _vsphereService;
		protected VmwareEsxVirtualMachineLocation Location { get; private set; }
		protected EsxiDataStoreFreeSpaceValidatorBase(IEnumerable<IVolumeImage> volumeImages, IFreeSpaceRetriever freeSpaceRetriever, VmwareEsxVirtualMachineLocation location, IVSphereService vsphereService) : base(volumeImages, freeSpaceRetriever)
		{
			Location = location;
			_vsphereService = vsphereService;
		}
		/// <summary>
		/// Maps a datastore id to its display name by walking from the datacenter to the compute
		/// resource to the datastore. First throws InvalidOperationException when any of the three
		/// ids has no match.
		/// </summary>
		protected override string GetUserFriendlyTargetPath(string targetPath)
		{
			IEsxServerInternal esxServerInternal = Connect();
			return esxServerInternal.Datacenters.First((IEsxDatacenter dc) => dc.Id == Location.DatacenterId).ComputeResources.First((IEsxComputeResource cr) => cr.Id == Location.ComputeResourceId).Datastores.First((IEsxDatastore ds) => ds.Id == targetPath).Name;
		}
		/// <summary>
		/// Each helper calls this anew; the class keeps no server handle of its own.
		/// </summary>
		protected IEsxServerInternal Connect()
		{
			return _vsphereService.GetEsxServer(Location.VcenterHost, Location.VcenterPort, Location.UserName, Location.Password) as IEsxServerInternal;
		}
		/// <summary>
		/// Flat provisioning uses the base class size. Otherwise only a base image counts, at its
		/// raw volume capacity, and each incremental image counts as 0.
		/// </summary>
		protected override ulong GetVolumeImageSize(IVolumeImage volumeImage)
		{
			if (Location.Provisioning == VmwareEsxDiskProvisioning.Flat)
			{
				return base.GetVolumeImageSize(volumeImage);
			}
			return (ulong)(volumeImage.IsBaseImage ? volumeImage.VolumeMetadata.RawCapacity : 0);
		}
	}
}
