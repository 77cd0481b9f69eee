/*
 * Rejects an Azure export when any volume's disks exceed the VHD size limits: a larger limit for
 * disks of every volume and a smaller one for disks of a boot volume. Each volume image is mapped
 * to its storage metadata. The volumes that break a limit are named in the ExportException
 * message, each with the size of its first offending disk.
 */
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Export.Validation.WindowsAzure
{
    public sealed class WindowsAzureDiskSizeValidator : ValidatorBase
    {
        private const ulong MaxVhdSizeInBytes = 2199023255552L;      //2 TB
        private const ulong MaxVhdDataDiskSizeInBytes = 4396972769280; // 4 TB (4095 GB)

        private readonly IEnumerable<IVolumeImage> _volumes;
        private readonly IRecoveryPointStorageMetadata _storageMetadata;

        public WindowsAzureDiskSizeValidator(IEnumerable<IVolumeImage> volumes, IRecoveryPointStorageMetadata storageMetadata)
        {
            _volumes = volumes;
            _storageMetadata = storageMetadata;
        }

        public override void Validate()
        {
            // This check runs before the boot check, so a boot volume with a disk over the
            // data-disk limit is reported against that limit, not the boot limit.
            var volumeImageWithLargeDataDisks = _volumes
                .Select(vi => _storageMetadata.GetMetadataForVolumeImage(vi))
                .Where(vim => vim.Disks.Any(d => d.Capacity > MaxVhdDataDiskSizeInBytes))
                .ToList();
            if (volumeImageWithLargeDataDisks.Any())
            {
                // Each offending volume appears as its DisplayName followed by the formatted
                // capacity of its first over-limit disk in parentheses, joined with commas.
                var displayNames = string.Join(",", volumeImageWithLargeDataDisks
                    .Select(vi => vi.DisplayName + " (" + ByteCount.Format(vi.Disks.First(d => d.Capacity > MaxVhdDataDiskSizeInBytes).Capacity) + ")"));

                throw new ExportException(SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.WindowsAzureDoesNotSupportLargeVHD, ByteCount.Format(MaxVhdDataDiskSizeInBytes), displayNames, 4095));
            }

            var volumeImageWithLargeBootDisk = _volumes
                .Select(vi => _storageMetadata.GetMetadataForVolumeImage(vi))
                .Where(vim => vim.IsBoot && vim.Disks.Any(d => d.Capacity > MaxVhdSizeInBytes))
                .ToList();
            if (volumeImageWithLargeBootDisk.Any())
            {
                var displayNames = string.Join(",", volumeImageWithLargeBootDisk
                    .Select(vi => vi.DisplayName + " (" + ByteCount.Format(vi.Disks.First(d => d.Capacity > MaxVhdSizeInBytes).Capacity) + ")"));

                throw new ExportException(SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.WindowsAzureDoesNotSupportLargeVHD, ByteCount.Format(MaxVhdSizeInBytes), displayNames, 2048));
            }
        }
    }
}
