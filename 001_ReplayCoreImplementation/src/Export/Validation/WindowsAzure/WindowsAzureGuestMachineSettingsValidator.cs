/*
 * Rejects Azure export for guest machines whose operating system family is in a fixed unsupported
 * set, or whose processor architecture is I386. The operating system is checked first, so a guest
 * that fails both reports only the operating system message.
 */
using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Implementation.Cloud;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Export.Validation.WindowsAzure
{
    public sealed class WindowsAzureGuestMachineSettingsValidator : ValidatorBase
    {
        /// <summary>
        /// Families not in this set, including any not listed here at all, pass the operating
        /// system check.
        /// </summary>
        private readonly HashSet<OperatingSystemFamily> _unsupportedOperatingSystemFamilies = new HashSet<OperatingSystemFamily>
        {
            OperatingSystemFamily.WindowsXp,
            OperatingSystemFamily.WindowsServer2003,
            OperatingSystemFamily.WindowsServer2003R2,
            OperatingSystemFamily.WindowsVista,
            OperatingSystemFamily.WindowsSeven
        };

        private readonly ProcessorArchitecture _processorArchitecture;
        private readonly OperatingSystemFamily _operatingSystem;

        public WindowsAzureGuestMachineSettingsValidator(ProcessorArchitecture processorArchitecture, OperatingSystemFamily operatingSystem)
        {
            _processorArchitecture = processorArchitecture;
            _operatingSystem = operatingSystem;
        }

        /// <summary>
        /// Uses exact set membership, not an ordered comparison, so each rejected family has to be
        /// listed on its own.
        /// </summary>
        bool IsUnsupportedOperatingSystem(OperatingSystemFamily operatingSystem)
        {
            return _unsupportedOperatingSystemFamilies.Contains(operatingSystem);
        }

        public override void Validate()
        {
            if (IsUnsupportedOperatingSystem(_operatingSystem))
            {
                // The message names the family through OperatingSystemFamilyConverter.
                var format = SafeFormatter.Format(CoreCloudLocalization.Culture, CoreCloudLocalization.OperatingSystemIsNotSupported, OperatingSystemFamilyConverter.ToOperatingSystemFamilyName(_operatingSystem));
                throw new ExportException(format);
            }

            // Any architecture other than I386 is accepted.
            if (_processorArchitecture == ProcessorArchitecture.I386)
            {
                throw new ExportException(SafeFormatter.Format(ExportLocalization.Culture, CoreCloudLocalization.WindowsAzureGuestMachineNotSupportedArchitecture));
            }
        }
    }
}
