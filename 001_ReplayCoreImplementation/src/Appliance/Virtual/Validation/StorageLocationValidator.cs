/*
 * Checks that a storage location matches the account's hypervisor: an ESXi account needs an ESXi
 * location with a datastore id, and a Hyper-V account needs a Hyper-V location with a folder path.
 */
using System;
using Replay.Common.Contracts.Appliance.Virtual.HypervisorCredentials;
using Replay.Common.Contracts.Appliance.Virtual.StorageLocations;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Appliance.Virtual.Validation
{
    /// <summary>
    /// Checks that a storage location fits the hypervisor of the account: a datastore for ESXi, a folder for Hyper-V.
    /// </summary>
    public class StorageLocationValidator : ValidatorBase
    {
        private readonly HypervisorAccountInformation _accountInformation;

        private readonly VirtualApplianceStorageLocationBase _storageLocation;

        public StorageLocationValidator(HypervisorAccountInformation accountInformation, VirtualApplianceStorageLocationBase storageLocation)
        {
            _accountInformation = accountInformation;
            _storageLocation = storageLocation;
        }

        public override void Validate()
        {
            var esxiStorageLocation = _storageLocation as EsxiApplianceStorageLocation;
            var hyperVStorageLocation = _storageLocation as HyperVApplianceStorageLocation;
            // The account's type picks the rule. A null account, an account of any other type, or
            // a location of the other hypervisor's type is invalid whatever it holds.
            var isValid = _accountInformation is EsxiAccountInformation
                ? esxiStorageLocation != null && !string.IsNullOrEmpty(esxiStorageLocation.DatastoreId)
                : _accountInformation is HyperVAccountInformation && hyperVStorageLocation != null && !string.IsNullOrEmpty(hyperVStorageLocation.FolderPath);
            if (!isValid)
            {
                throw new InvalidOperationException(VirtualApplianceLocalization.NewDiskNotFoundError);
            }
        }
    }
}
