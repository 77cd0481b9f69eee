using System.Linq;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Utilities.IOWrappers;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Export.Validation.VirtualBox
{
    /// <summary>
    /// Refuses an export to VirtualBox on Windows when the folder of the machine already holds VirtualBox files (a
    /// machine's settings, *.vbox, or its disks, *.vhd), which the export would overwrite.
    /// </summary>
    public class VirtualBoxDuplicatePathValidatorWindows : ValidatorBase
    {
        private static readonly string[] VirtualBoxFilePatterns = { "*.vbox", "*.vhd" };

        private readonly VirtualBoxVirtualMachineLocation _location;
        private readonly IIOFacade _ioFacade;

        public VirtualBoxDuplicatePathValidatorWindows(VirtualBoxVirtualMachineLocation location, IIOFacade ioFacade)
        {
            _location = location;
            _ioFacade = ioFacade;
        }

        public override void Validate()
        {
            if (_location != null)
            {
                string folder = _location.FullTargetPath;
                if (!string.IsNullOrEmpty(folder) && _ioFacade.Directory.Exists(folder) &&
                    VirtualBoxFilePatterns.Any(pattern => _ioFacade.Directory.EnumerateFiles(folder, pattern).Any()))
                {
                    throw new InvalidVMLocationException(ExportLocalization.VirtualBoxFilesFoundInTargetLocation);
                }
            }

            base.Validate();
        }
    }
}
