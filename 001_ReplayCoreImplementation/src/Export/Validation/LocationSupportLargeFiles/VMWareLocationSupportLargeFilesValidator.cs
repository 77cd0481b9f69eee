/*
 * Rejects a VMware Workstation export whose target path cannot hold large files, throwing
 * InvalidOperationException with the original path in the message.
 */
using System;
using System.IO;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.NetworkAccess;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Export.Validation.LocationSupportLargeFiles
{
    public class VMWareLocationSupportLargeFilesValidator : ValidatorBase
    {
        private readonly INetworkShareMapper _networkShareMapper;
        private readonly IDiskInformation _diskInformation;
        private readonly VmwareWorkstationVirtualMachineLocation _location;

        public VMWareLocationSupportLargeFilesValidator(
            INetworkShareMapper networkShareMapper,
            IDiskInformation diskInformation,
            VmwareWorkstationVirtualMachineLocation location)
        {
            _networkShareMapper = networkShareMapper;
            _diskInformation = diskInformation;
            _location = location;
        }

        #region Overrides of ValidatorBase

        public override void Validate()
        {
            // A network path is passed whole to IsPathSupportsLargeFiles, while a local one is cut
            // to its root: E:\VMs\Agent1 becomes E:\, but \\nas\vms\agent1 is passed unchanged.
            string path = _networkShareMapper.IsNetworkPath(_location.Path) ? _location.Path : Path.GetPathRoot(_location.Path);
            if (!_diskInformation.IsPathSupportsLargeFiles(path))
            {
                // The message names the full Path, not the root that was tested.
                string message = SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.SpecifiedLocationDoesNotSupportLargeFiles, _location.Path);
                throw new InvalidOperationException(message);
            }
        }

        #endregion
    }
}
