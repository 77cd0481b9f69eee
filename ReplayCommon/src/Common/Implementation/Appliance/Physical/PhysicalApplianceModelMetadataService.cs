// Stand-in for the metadata of the physical appliance models (the disk groups each model plans for its enclosures), which an
// appliance reads from the models' metadata file installed with it. That file can't be had here: no disk group is found.
namespace Replay.Common.Implementation.Appliance.Physical
{
    using System.Globalization;
    using Replay.Common.Contracts.Appliance.Physical.ModelsMetadata;
    using Replay.Common.Contracts.Appliance.Physical.ModelsMetadata.XmlContracts;
    using Replay.Common.Contracts.Appliance.Physical.StorageMetadata;

    public class PhysicalApplianceModelMetadataService : IPhysicalApplianceModelMetadataService
    {
        public DiskGroup GetDiskGroup(string enclosureName, string diskGroupName)
        {
            throw new ApplianceMetadataNotFoundException(string.Format(CultureInfo.InvariantCulture, "The disk group '{0}' of the enclosure '{1}' is not known: the appliance models' metadata is not installed", diskGroupName, enclosureName));
        }
    }
}
