/*
 * Rejects a Hyper-V export in VHD format when any disk in the exported volumes' recovery point
 * metadata exceeds the VHD size limit; VHDX exports are not checked at all.
 */
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;

#pragma warning disable 1591

namespace Replay.Core.Implementation.Export.Validation.HyperV
{
    public class HyperVLimitationsValidator : ValidatorBase
    {
        /// <summary>
        /// Only capacities strictly greater than this fail, so a disk of exactly this size passes.
        /// </summary>
        private const ulong VhdMaxDiskSizeInBytes = 2190433320960;

        private readonly HyperVVirtualMachineLocation _location;
        private readonly IEnumerable<IVolumeImage> _volumeImages;
        private readonly IRecoveryPointStorageMetadata _recoveryPointStorageMetadata;

        public HyperVLimitationsValidator(
            HyperVVirtualMachineLocation location,
            IEnumerable<IVolumeImage> volumeImages,
            IRecoveryPointStorageMetadata recoveryPointStorageMetadata)
        {
            _location = location;
            _volumeImages = volumeImages;
            _recoveryPointStorageMetadata = recoveryPointStorageMetadata;
        }

        public override void Validate()
        {
            var isVhd = !_location.ExtendedParameters.UseVhdx;

            if (isVhd)
            {
                // Each volume image is mapped to its storage metadata and kept when at least one
                // of its disks is over the limit. With no volume images nothing is collected and
                // validation passes.
                var volumesWithOversizedDisks =
                    _volumeImages.Select(vi => _recoveryPointStorageMetadata.GetMetadataForVolumeImage(vi))
                        .Where(vim => vim.Disks.Any(d => d.Capacity > VhdMaxDiskSizeInBytes)).ToList();

                if (volumesWithOversizedDisks.Any())
                {
                    // Lists each offending volume as its display name followed, in parentheses, by
                    // the formatted capacity of its first oversized disk, joined by commas.
                    // Further oversized disks of the same volume are not named.
                    var volumesWithOversizedDisksString = string.Join(",", volumesWithOversizedDisks.Select(vi => vi.DisplayName + " (" + ByteCount.Format(vi.Disks.First(d => d.Capacity > VhdMaxDiskSizeInBytes).Capacity) + ")"));

                    throw new ExportException(
                        SafeFormatter.Format(
                            ExportLocalization.Culture,
                            ExportLocalization.HyperVDoesNotSupportLargeVHD,
                            ByteCount.Format(VhdMaxDiskSizeInBytes),
                            volumesWithOversizedDisksString));
                }
            }
        }
    }
}
