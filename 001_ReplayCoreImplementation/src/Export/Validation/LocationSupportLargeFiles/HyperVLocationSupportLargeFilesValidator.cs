/*
 * Rejects a Hyper-V export when the volume holding the virtual disks cannot store large files. For
 * a local Hyper-V server, it asks local disk information about the root of VirtualDisksLocation.
 * For a remote server, it reads that root's file system over WMI with the location's credentials
 * and judges the file system name. Both failures throw InvalidOperationException with the same
 * message.
 */
using System;
using System.IO;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Export.Validation.LocationSupportLargeFiles
{
    public class HyperVLocationSupportLargeFilesValidator : ValidatorBase
    {
        private readonly IDiskInformation _diskInformation;
        private readonly IWmiWrapperFactory _wmiWrapperFactory;
        private readonly HyperVVirtualMachineLocation _location;
        private readonly INetworkHelper _networkHelper;

        public HyperVLocationSupportLargeFilesValidator(
            IDiskInformation diskInformation,
            IWmiWrapperFactory wmiWrapperFactory,
            HyperVVirtualMachineLocation location,
            INetworkHelper networkHelper)
        {
            _diskInformation = diskInformation;
            _wmiWrapperFactory = wmiWrapperFactory;
            _location = location;
            _networkHelper = networkHelper;
        }

        public override void Validate()
        {
            // The message is built up front, even when the check passes, so both throws share it.
            var message = SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.SpecifiedLocationDoesNotSupportLargeFiles, _location.VirtualDisksLocation);

            if (_networkHelper.IsLocalHost(_location.HyperVServerAddress))
            {
                // Path.GetPathRoot reduces, for example, D:\Hyper-V\Disks to D:\, so only the
                // volume is tested.
                if (!_diskInformation.IsPathSupportsLargeFiles(Path.GetPathRoot(_location.VirtualDisksLocation)))
                {
                    throw new InvalidOperationException(message);
                }
            }
            else
            {
                IWmiWrapper wmiWrapper = _wmiWrapperFactory.Create(_location.HyperVServerAddress, _location.UserName, _location.Password, true);
                // The cast throws InvalidCastException if the wrapper does not implement
                // IWmiEnvironment.
                LogicalDiskInfo logicalDiskInfo = ((IWmiEnvironment)wmiWrapper).GetLogicalDiskInfo(Path.GetPathRoot(_location.VirtualDisksLocation));
                // A logical disk that cannot be found counts as unsupported rather than being
                // skipped.
                if (logicalDiskInfo == null || !_diskInformation.IsFileSystemSupportsLargeFiles(logicalDiskInfo.FileSystem))
                {
                    throw new InvalidOperationException(message);
                }
            }
        }
    }
}
