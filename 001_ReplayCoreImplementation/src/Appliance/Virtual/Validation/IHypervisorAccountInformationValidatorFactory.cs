using Replay.Common.Contracts.Appliance.Virtual.HypervisorCredentials;
using Replay.Common.Contracts.Appliance.Virtual.StorageLocations;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Appliance.Virtual.Validation
{
    /// <summary>
    /// Represents a factory for validators of <see cref="HypervisorAccountInformation"/> .
    /// </summary>
    public interface IHypervisorAccountInformationValidatorFactory
    {
        /// <summary>
        /// Creates the validator according to the type of the specified request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>A validator of <see cref="HypervisorAccountInformation"/>.</returns>
        ValidatorBase CreateValidator(HypervisorAccountInformation request);

        /// <summary>
        /// Creates validator for the specific request and storage location.
        /// </summary>
        /// <param name="accountInformation">The hypervisor account information to validate.</param>
        /// <param name="storageLocation">The storage location to validate.</param>
        ValidatorBase CreateStorageLocationValidator(HypervisorAccountInformation accountInformation, VirtualApplianceStorageLocationBase storageLocation);
    }
}
