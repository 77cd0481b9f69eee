// Stand-in for the storage metadata of the physical appliance (its RAID controllers, enclosures, drive slots and virtual
// disks), which the appliance reads from the server maker's storage management software. That software and its controllers
// can't be had here: no metadata is found (the controllers' summary throws ApplianceMetadataNotFoundException, as before the
// first read), there are no storage volumes, and no status change is ever raised.
namespace Replay.Common.Implementation.Appliance.Physical
{
    using System;
    using Replay.Common.Contracts.Appliance.Physical.StorageMetadata;

    public class PhysicalApplianceMetadataService : IPhysicalApplianceMetadataService
    {
        public event EventHandler<StorageComponentStatusChangedEventArgs> StorageComponentStatusChanged
        {
            add { }
            remove { }
        }

        public RaidControllerSummaryCollection GetAllControllersSummary()
        {
            throw new ApplianceMetadataNotFoundException("The storage metadata of the appliance's RAID controllers can't be read: no storage management software is installed");
        }

        public RaidControllerSummary GetControllerSummary(string controllerId)
        {
            return null;
        }

        public StorageVolumeSummaryCollection GetAllStorageVolumesSummary()
        {
            return new StorageVolumeSummaryCollection();
        }

        public void ForceApplianceStorageMetadataUpdate()
        {
        }
    }
}
