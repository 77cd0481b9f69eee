/*
 * Rejects a Hyper-V export location whose drive is missing, is a floppy, is a CD-ROM or is of
 * unknown type. The drive is identified by the location's first two characters and looked up
 * through WMI. Any other drive passes without error.
 */
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;
using Replay.Common.Contracts.Win32Api.NativeTypes;
#pragma warning disable 1591

namespace Replay.Core.Implementation.Export.Validation.HyperV
{
    public class HyperVPathAvailabilityValidator : ValidatorBase
    {
        private readonly IWmiWrapper _wmiWrapper;
        private readonly string _location;

        public HyperVPathAvailabilityValidator(IWmiWrapper wmiWrapper, string location)
        {
            _wmiWrapper = wmiWrapper;
            _location = location;
        }

        public override void Validate()
        {
            // Takes the drive letter and colon; for example D:\VMs gives D:. A location shorter
            // than two characters makes Substring throw ArgumentOutOfRangeException.
            var drive = _location.Substring(0, 2);
            var disk = _wmiWrapper.GetLogicalDiskInfo(drive);

            // When no disk information comes back, the message names only the drive, not the full
            // location.
            if (disk == null)
            {
                throw new ExportException(
                    SafeFormatter.Format(
                        ExportLocalization.Culture,
                        ExportLocalization.HyperVQueryLocationFailed,
                        drive));
            }

            // Every listed floppy media type is rejected, with the full location in the message.
            switch (disk.MediaType)
            {
                case MediaType.F5_1Pt2_512:
                case MediaType.F3_1Pt44_512:
                case MediaType.F3_2Pt88_512:
                case MediaType.F3_20Pt8_512:
                case MediaType.F3_720_512:
                case MediaType.F5_360_512:
                case MediaType.F5_320_512:
                case MediaType.F5_320_1024:
                case MediaType.F5_180_512:
                case MediaType.F5_160_512:
                case MediaType.F3_120M_512:
                case MediaType.F3_640_512:
                case MediaType.F5_640_512:
                case MediaType.F5_720_512:
                case MediaType.F3_1Pt2_512:
                case MediaType.F3_1Pt23_1024:
                case MediaType.F5_1Pt23_1024:
                case MediaType.F3_128Mb_512:
                case MediaType.F3_230Mb_512:
                case MediaType.F8_256_128:
                    throw new ExportException(
                        SafeFormatter.Format(
                            ExportLocalization.Culture,
                            ExportLocalization.CannotExportToFloppyDiskDrive,
                            _location));

                // Removable, fixed and any unlisted media type all reach the drive type check.
                // There only CdRom and Unknown throw, and any other drive type passes.
                case MediaType.RemovableMedia:
                case MediaType.FixedMedia:
                default:
                    switch (disk.DriveType)
                    {
                        case DriveType.CdRom:
                            throw new ExportException(
                                SafeFormatter.Format(
                                    ExportLocalization.Culture,
                                    ExportLocalization.CannotExportToCdRomMedia,
                                    _location));

                        // An unknown drive type is reported as a missing volume or mount point.
                        case DriveType.Unknown:
                            throw new ExportException(
                                SafeFormatter.Format(
                                    ExportLocalization.Culture,
                                    ExportLocalization.VolumeOrMountPointNotFound,
                                    _location));
                    }

                    break;
            }
        }
    }
}
