using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Replay.Common.Contracts.Exceptions;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Validation;
using Replay.Core.Implementation.Utilities.Storage;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Export.Validation
{
    /// <summary>
    /// Checks that each target path of an export has room for the disks the export writes there: the expected size of the
    /// volume images that go to the path must not exceed the free space of the path plus what an existing machine of the
    /// same name already uses there (it is overwritten).
    /// The expected size of a volume is its largest base image plus its largest incremental image, times 1.1.
    /// </summary>
    public abstract class VirtualMachineFreeSpaceValidatorBase : ValidatorBase
    {
        private const double InflationRate = 1.1;
        private const double BytesInGigabyte = 1024d * 1024d * 1024d;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IEnumerable<IVolumeImage> _volumeImages;
        private readonly IFreeSpaceRetriever _freeSpaceRetriever;

        protected VirtualMachineFreeSpaceValidatorBase(IEnumerable<IVolumeImage> volumeImages, IFreeSpaceRetriever freeSpaceRetriever)
        {
            _volumeImages = volumeImages ?? Enumerable.Empty<IVolumeImage>();
            _freeSpaceRetriever = freeSpaceRetriever;
        }

        /// <summary>The folders (or datastores) the export writes disks to.</summary>
        protected abstract IEnumerable<string> TargetPaths { get; }

        public override void Validate()
        {
            foreach (string targetPath in TargetPaths)
            {
                ulong expectedSize = GetExportExpectedSize(FilterVolumeImagesByTargetPath(_volumeImages, targetPath), targetPath);

                ulong freeSpace;
                try
                {
                    freeSpace = _freeSpaceRetriever.GetAvailableFreeSpaceOn(targetPath);
                }
                catch (Exception ex) when (!(ex is NotEnoughSpaceException) && !(ex is OperationCanceledException))
                {
                    _logger.ErrorException(ex, "Getting the free space of '{0}' failed", targetPath);
                    throw new ExportException(ExportLocalization.ErrorGettingDiskFreeSpace, ex);
                }

                // The disks of a machine of the same name are replaced, so their space counts as free.
                ulong available = freeSpace + GetVirtualMachineCurrentSize(targetPath);
                _logger.Debug("Export to '{0}' needs {1} bytes; {2} bytes are available", targetPath, expectedSize, available);

                if (expectedSize > available)
                {
                    string message = SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.NotEnoughFreeSpace,
                        ToGigabytes(expectedSize), ToGigabytes(available));
                    throw new NotEnoughSpaceException(string.Format(CultureInfo.InvariantCulture, "{0} ({1})", message, GetUserFriendlyTargetPath(targetPath)));
                }
            }

            base.Validate();
        }

        /// <summary>The volume images whose disks go to <paramref name="targetPath"/>; all of them by default.</summary>
        protected virtual IEnumerable<IVolumeImage> FilterVolumeImagesByTargetPath(IEnumerable<IVolumeImage> volumeImages, string targetPath)
        {
            return volumeImages;
        }

        /// <summary>What a machine of the export's name already uses at <paramref name="targetPath"/>.</summary>
        protected abstract ulong GetVirtualMachineCurrentSize(string targetPath);

        /// <summary>How <paramref name="targetPath"/> is named to a person.</summary>
        protected virtual string GetUserFriendlyTargetPath(string targetPath)
        {
            return targetPath;
        }

        protected virtual ulong GetVolumeImageSize(IVolumeImage volumeImage)
        {
            return volumeImage.Size;
        }

        /// <summary>
        /// The space the export of <paramref name="volumeImages"/> needs (all the validator's images when null): per volume
        /// image, the largest base image of its chain plus the largest incremental image, times 1.1.
        /// </summary>
        protected ulong GetExportExpectedSize(IEnumerable<IVolumeImage> volumeImages, string targetPath)
        {
            ulong totalSize = 0;
            foreach (IVolumeImage volumeImage in volumeImages ?? _volumeImages)
            {
                List<IVolumeImage> imageChain = volumeImage.GetImageChain().ToList();
                List<IVolumeImage> baseImages = imageChain.Where(vi => vi.IsBaseImage).ToList();
                List<IVolumeImage> incrementalImages = imageChain.Where(vi => !vi.IsBaseImage).ToList();
                ulong baseImageSize = baseImages.Any() ? baseImages.Max(vi => GetVolumeImageSize(vi)) : 0;
                ulong incrementalImageSize = incrementalImages.Any() ? incrementalImages.Max(vi => GetVolumeImageSize(vi)) : 0;
                totalSize += baseImageSize + incrementalImageSize;
            }

            return (ulong)(totalSize * InflationRate);
        }

        private static string ToGigabytes(ulong bytes)
        {
            return (bytes / BytesInGigabyte).ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
