/*
 * Rejects Azure export based on the source machine's firmware type. An undefined type and UEFI
 * each throw an ExportException with their own localized message, and every other BiosType value
 * passes.
 */
using Replay.Common.Contracts.Metadata.System;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Export.Validation.WindowsAzure
{
    public class WindowsAzureUefiPartitionValidator : ValidatorBase
    {
        private readonly BiosType _biosType;

        public WindowsAzureUefiPartitionValidator(BiosType biosType)
        {
            _biosType = biosType;
        }

        public override void Validate()
        {
            if (_biosType == BiosType.Undefined)
            {
                // This message is passed directly, without SafeFormatter.
                throw new ExportException(ExportLocalization.CanNotIdentifyBiosTypeMachineMayNotBoot);
            }

            if (_biosType == BiosType.Uefi)
            {
                throw new ExportException(SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.WindowsAzureNotSupportedBiosType));
            }
        }
    }
}
