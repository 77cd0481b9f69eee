/*
 * Creates VirtualBox export validators. There are two credential checks, one from a
 * LinuxCredential and one from a path and user name, plus checks for VirtualBox installation, the
 * virtual machine path for an agent, and UEFI partition support for a BIOS type and operating
 * system family.
 */
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Export.Validation.VirtualBox
{
    public interface IVirtualBoxValidationFactory
    {
        ValidatorBase CreateCredentialsValidator(LinuxCredential linuxCredential);

        ValidatorBase CreateCredentialsValidator(string path, string userName);

        ValidatorBase CreateVirtualBoxInstalledValidator(VirtualBoxVirtualMachineLocation location);

        ValidatorBase CreateVirtualMachinePathValidator(VirtualMachineLocation location, System.Guid agentId);

        ValidatorBase CreateVirtualBoxUefiPartitionValidator(BiosType biosType, OperatingSystemFamily operatingSystemFamily);
    }
}
