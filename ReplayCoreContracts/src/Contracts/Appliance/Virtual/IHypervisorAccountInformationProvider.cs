/*
 * Stores and returns the hypervisor account information and manages the storage locations it
 * offers: list the available ones, add, update and delete.
 */
using System;
using Replay.Common.Contracts.Appliance.Virtual.HypervisorCredentials;
using Replay.Common.Contracts.Appliance.Virtual.StorageLocations;

namespace Replay.Core.Contracts.Appliance.Virtual
{
    public interface IHypervisorAccountInformationProvider
    {
        void SetupAccountInformation(HypervisorAccountInformation accountInformation);

        HypervisorAccountInformation GetHypervisorAccountInformation();

        VirtualApplianceStorageLocationsCollection GetAvailableStorageLocations();

        /// <summary>
        /// Returns a Guid for an added location, while DeleteStorageLocation takes its id as a
        /// string; convert when passing one to the other.
        /// </summary>
        Guid AddStorageLocation(VirtualApplianceStorageLocationBase storageLocation);

        void UpdateStorageLocation(VirtualApplianceStorageLocationBase storageLocation);

        void DeleteStorageLocation(string storageLocationId);
    }
}
