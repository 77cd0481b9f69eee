using Replay.Common.Contracts.Appliance.Virtual.HypervisorCredentials;
using Replay.Common.Contracts.Appliance.Virtual.StorageLocations;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Appliance.Virtual.Validation
{
    /// <summary>
    /// The checks of a hypervisor account and of a storage location before the virtual appliance keeps them.
    /// </summary>
    public class HypervisorAccountInformationValidatorFactory : IHypervisorAccountInformationValidatorFactory
    {
        public ValidatorBase CreateValidator(HypervisorAccountInformation request)
        {
            return new HypervisorAccountInformationValidator(request);
        }

        public ValidatorBase CreateStorageLocationValidator(HypervisorAccountInformation accountInformation, VirtualApplianceStorageLocationBase storageLocation)
        {
            return new HypervisorAccountInformationValidator(accountInformation)
                .Combine(new StorageLocationValidator(accountInformation, storageLocation));
        }
    }
}
