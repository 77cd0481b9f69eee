/*
 * Rejects an ESXi export when a datastore it will write to has a name containing '@' or '#'.
 * Validate connects to vCenter, lists the datastores of the configured datacenter and compute
 * resource, and picks the targets. Under the WithVM policy the targets are every distinct
 * datastore in the disk mappings. Under any other policy the target is the one datastore
 * EsxDataStoreSelector returns for a size estimate. All offending names are gathered and reported
 * together in one ExportException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Virtualization.ESXi;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;
namespace Replay.Core.Implementation.Export.Validation.Esxi
{
	public sealed class EsxiDataStoreNameValidator : ValidatorBase
	{
		/// <summary>
		/// Estimate multiplier: a 100 GB sum becomes 110 GB before the selector sees it.
		/// </summary>
		private const double InflationRate = 1.1;

		/// <summary>
		/// Splitting on the comma gives "@" and " #", and the leading space is trimmed before
		/// matching. The same text is also shown to the user in the error message.
		/// </summary>
		private const string UnsupportedSymbolsInName = "@, #";

		private const char Separator = ',';

		private readonly IVSphereService _vsphereService;

		private readonly VmwareEsxVirtualMachineLocation _location;

		private readonly IEnumerable<IVolumeImage> _volumeImages;

		public EsxiDataStoreNameValidator(IVSphereService vsphereService, VmwareEsxVirtualMachineLocation location, IEnumerable<IVolumeImage> volumeImages)
		{
			_vsphereService = vsphereService;
			_location = location;
			_volumeImages = volumeImages;
		}

		public override void Validate()
		{
			List<string> errors = new List<string>();
			List<string> targetDataStores = new List<string>();
			IEsxServerInternal esxServerInternal = _vsphereService.GetEsxServer(_location.VcenterHost, _location.VcenterPort, _location.UserName, _location.Password) as IEsxServerInternal;
			List<IEsxDatastore> datastores = esxServerInternal.Datacenters.First((IEsxDatacenter dc) => dc.Id == _location.DatacenterId).ComputeResources.First((IEsxComputeResource cr) => cr.Id == _location.ComputeResourceId).Datastores.ToList();
			// The mappings already name every target here, so no size estimate is computed.
			if (_location.AllocationPolicy == VmwareEsxDiskAllocation.WithVM)
			{
				targetDataStores.AddRange((from dsm in _location.DiskStorageMappings
					select dsm.DatastoreId).Distinct());
			}
			else
			{
				// Every other policy goes through the selector, which receives the configured
				// datastore id, the estimate and each datastore's current free space.
				Dictionary<IEsxDatastore, ulong> dataStoresWithFreeSize = datastores.ToDictionary((IEsxDatastore ds) => ds, (IEsxDatastore ds) => ds.FreeSpace);
				ulong exportSizeEstimate = GetExportSizeEstimate();
				targetDataStores.Add(EsxDataStoreSelector.GetDataStoreId(0u, _location.DatastoreId, exportSizeEstimate, _location, dataStoresWithFreeSize));
			}
			foreach (string targetDataStore in targetDataStores)
			{
				// First throws InvalidOperationException if a target id is not among the compute
				// resource's datastores.
				string friendlyName = datastores.First((IEsxDatastore ds) => ds.Id == targetDataStore).Name;
				// Any stops at the first hit, so a datastore adds at most one error. Example:
				// "ds#2" matches "#" and adds one error.
				if (UnsupportedSymbolsInName.Split(Separator).Any((string symbol) => friendlyName.Contains(symbol.TrimStart())))
				{
					errors.Add(SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.DataStoreNameContainsUnsupportedSymbols, friendlyName, UnsupportedSymbolsInName));
				}
			}
			if (errors.Any())
			{
				// Automatic gets a warning formatted with the policy's localized name; every other
				// policy gets one fixed warning.
				string policyWarning = ((_location.AllocationPolicy == VmwareEsxDiskAllocation.Automatic) ? SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.AutomaticDataStoreAllocationPolicyWarning, VmwareEsxDiskAllocation.Automatic.ToLocalizedString()) : ExportLocalization.ManualAndWithVMAllocationPolicyWarning);
				// Layout: the general sentence, a space, the policy warning, then each error on
				// its own line.
				string message = ExportLocalization.SomeDataStoreNamesAreNotSupported + " " + policyWarning + Environment.NewLine + string.Join(Environment.NewLine, errors);
				throw new ExportException(message);
			}
		}

		private ulong GetExportSizeEstimate()
		{
			ulong totalSize = 0uL;
			foreach (IVolumeImage volumeImage in _volumeImages)
			{
				List<IVolumeImage> imageChain = volumeImage.GetImageChain().ToList();
				List<IVolumeImage> incrementalImages = imageChain.Where((IVolumeImage vi) => !vi.IsBaseImage).ToList();
				// Per volume, the estimate counts the largest base image plus the largest
				// incremental in its chain, not the sum of the chain. Example with Flat
				// provisioning: base 100 with incrementals 10 and 30 gives 130. Max over an empty
				// set throws, so each chain must hold a base image.
				ulong baseImageSize = imageChain.Where((IVolumeImage vi) => vi.IsBaseImage).Max((IVolumeImage vi) => GetVolumeImageSize(vi));
				ulong incrementalImageSize = incrementalImages.Any() ? incrementalImages.Max((IVolumeImage vi) => GetVolumeImageSize(vi)) : 0uL;
				totalSize += baseImageSize + incrementalImageSize;
			}
			// The sum over all volumes is scaled by 1.1 and truncated toward zero when cast back
			// to ulong.
			return (ulong)((double)totalSize * InflationRate);
		}

		/// <summary>
		/// Flat uses the image's Size. Otherwise a base image counts at its raw capacity and
		/// incrementals as 0, so the same chain as above gives 100.
		/// </summary>
		private ulong GetVolumeImageSize(IVolumeImage volumeImage)
		{
			if (_location.Provisioning == VmwareEsxDiskProvisioning.Flat)
			{
				return volumeImage.Size;
			}
			return (ulong)(volumeImage.IsBaseImage ? volumeImage.VolumeMetadata.RawCapacity : 0);
		}
	}
}
