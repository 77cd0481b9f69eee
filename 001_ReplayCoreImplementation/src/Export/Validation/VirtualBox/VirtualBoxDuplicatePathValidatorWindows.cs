using System.IO;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Utilities.IOWrappers;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Export.Validation.VirtualBox
{
    /// <summary>
    /// Refuses an export to VirtualBox on Windows when a machine of the same name is already registered in the target
    /// folder (its settings file &lt;folder&gt;\&lt;name&gt;\&lt;name&gt;.vbox exists).
    /// </summary>
    public class VirtualBoxDuplicatePathValidatorWindows : ValidatorBase
    {
        private const string SettingsFileExtension = ".vbox";

        private readonly VirtualBoxVirtualMachineLocation _location;
        private readonly IIOFacade _ioFacade;

        public VirtualBoxDuplicatePathValidatorWindows(VirtualBoxVirtualMachineLocation location, IIOFacade ioFacade)
        {
            _location = location;
            _ioFacade = ioFacade;
        }

        public override void Validate()
        {
            if (_location != null && !string.IsNullOrEmpty(_location.Name))
            {
                string settingsFile = Path.Combine(_location.FullTargetPath, _location.Name + SettingsFileExtension);
                if (_ioFacade.File.Exists(settingsFile))
                {
                    throw new InvalidVMLocationException(SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.SameNameVirtualMachineAlreadyExists, _location.Name, settingsFile));
                }
            }

            base.Validate();
        }
    }
}
