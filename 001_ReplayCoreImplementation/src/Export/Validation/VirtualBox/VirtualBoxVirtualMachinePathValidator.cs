/*
 * Checks the path in order: that it is given, has no '!', and is not a root, with rules that
 * depend on the location type. The standby helper runs last. Each rule throws an ExportException
 * with its own localized message; passing all of them reaches base.Validate.
 */
using System;
using System.IO;
using Replay.Common.Contracts.Virtualization;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Validation;
using Replay.Core.Implementation.Export.Validation.VirtualStandbyLocation;

namespace Replay.Core.Implementation.Export.Validation.VirtualBox
{
    /// <summary>
    /// Checks the folder of an export to VirtualBox: it is given, has no '!' (VirtualBox refuses such paths), is not
    /// a volume root, is not a network path for a VirtualBox on this machine, and no other machine's virtual standby
    /// writes to it.
    /// </summary>
    public class VirtualBoxVirtualMachinePathValidator : ValidatorBase
    {
        private readonly IVirtualStandbyValidationHelper _virtualStandbyValidationHelper;
        private readonly VirtualBoxVirtualMachineLocation _location;
        private readonly Guid _agentId;

        public VirtualBoxVirtualMachinePathValidator(IVirtualStandbyValidationHelper virtualStandbyValidationHelper, VirtualMachineLocation location, Guid agentId)
        {
            _virtualStandbyValidationHelper = virtualStandbyValidationHelper;
            // Any location that is not a VirtualBox one becomes null and fails below as an empty
            // path.
            _location = location as VirtualBoxVirtualMachineLocation;
            _agentId = agentId;
        }

        public override void Validate()
        {
            // A null location and an empty path share one message; past this point _location is
            // never null.
            string path = _location == null ? null : _location.Path;
            if (string.IsNullOrEmpty(path))
            {
                throw new ExportException(ExportLocalization.ExportLocationPathIsEmpty);
            }

            if (path.IndexOf('!') >= 0)
            {
                throw new ExportException(ExportLocalization.VirtualBoxPathNameCannotContainExclamationMark);
            }

            if (_location is VirtualBoxRemoteLinuxVirtualMachineLocation)
            {
                // Trimming slashes catches "/" and "///"; "/vms" passes.
                if (path.TrimEnd('/').Length == 0)
                {
                    throw new ExportException(ExportLocalization.VirtualBoxExportToRootPathNotAllowed);
                }
            }
            else
            {
                bool isNetworkPath = path.StartsWith(@"\\", StringComparison.Ordinal);
                // A UNC path is accepted only for a remote Windows location, whose host is the
                // share's server.
                if (isNetworkPath && !(_location is VirtualBoxRemoteWindowsVirtualMachineLocation))
                {
                    throw new ExportException(ExportLocalization.VirtualBoxExportPathIsNetwork);
                }

                // Example: "C:\" and "C:" equal their root "C:" after trimming and are refused;
                // "C:\VMs" differs from its root and passes. UNC paths skip this test.
                if (!isNetworkPath && Path.IsPathRooted(path) &&
                    string.Equals(Path.GetPathRoot(path).TrimEnd('\\', '/'), path.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                {
                    throw new ExportException(ExportLocalization.VirtualBoxExportToRootPathNotAllowed);
                }
            }

            // Runs only after the path's form is accepted, with FullTargetPath rather than Path,
            // so the helper compares the machine's own folder.
            _virtualStandbyValidationHelper.ValidateVirtualStandbyLocation(_location.FullTargetPath, _agentId);
            base.Validate();
        }
    }
}
