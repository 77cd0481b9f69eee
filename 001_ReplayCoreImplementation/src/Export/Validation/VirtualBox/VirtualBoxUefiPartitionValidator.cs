using Replay.Common.Contracts.Metadata.System;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Export.Validation.VirtualBox
{
    /// <summary>
    /// Refuses the export of a Windows machine that boots through UEFI to VirtualBox, which starts only Windows machines
    /// that boot through BIOS.
    /// </summary>
    public class VirtualBoxUefiPartitionValidator : ValidatorBase
    {
        private readonly BiosType _biosType;
        private readonly OperatingSystemFamily _operatingSystemFamily;

        public VirtualBoxUefiPartitionValidator(BiosType biosType, OperatingSystemFamily operatingSystemFamily)
        {
            _biosType = biosType;
            _operatingSystemFamily = operatingSystemFamily;
        }

        public override void Validate()
        {
            if (_biosType == BiosType.Uefi && _operatingSystemFamily.IsWindows())
            {
                throw new ExportException(ExportLocalization.VirtualBoxDoesntSupportWindowsUefiMachines);
            }

            base.Validate();
        }
    }
}
