/*
 * Creates Hyper-V export validators. Every one except the host name check takes a
 * HyperVCredential, and they cover credentials, installation, role, service state, disk existence
 * at a path and UEFI partition support for a BIOS type. Capabilities come back through
 * ICapabilitiesValidator, so its result can be read back rather than only checked.
 */
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Export.Validation.HyperV
{
    public interface IHyperVValidationFactory
    {
        ValidatorBase CreateCredentialsValidator(HyperVCredential credential);

        ICapabilitiesValidator<HyperVCapabilities> CreateCapabilitiesValidator(HyperVCredential credential);

        ValidatorBase CreateHyperVIsInstalledValidator(HyperVCredential credential);

        ValidatorBase CreateHostNameValidator(string hostName);

        ValidatorBase CreateRoleIsInstalledValidator(HyperVCredential credential);

        ValidatorBase CreateServiceStateValidator(HyperVCredential credential);

        ValidatorBase CreateDiskExistsValidator(HyperVCredential credential, string path);

        ValidatorBase CreateHyperVUefiPartitionValidator(HyperVCredential credential, BiosType biosType);
    }
}
