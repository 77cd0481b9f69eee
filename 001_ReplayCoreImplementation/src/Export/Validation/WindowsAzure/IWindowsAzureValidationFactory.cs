/*
 * Creates Azure export validators. They check for duplicate paths at a location, disk sizes from
 * volume images and storage metadata, the guest's processor architecture and operating system, and
 * UEFI partition support for a BIOS type.
 */
using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization.Azure;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Export.Validation.WindowsAzure
{
    public interface IWindowsAzureValidationFactory
    {
        ValidatorBase CreateDuplicatePathValidator(WindowsAzureVirtualMachineLocation location);

        ValidatorBase CreateDiskSizeValidator(IEnumerable<IVolumeImage> volumes, IRecoveryPointStorageMetadata storageMetadata);

        ValidatorBase CreateGuestMachineSettingsValidator(ProcessorArchitecture processorArchitecture, OperatingSystemFamily operatingSystem);

        ValidatorBase CreateUefiPartitionValidator(BiosType biosType);
    }
}
