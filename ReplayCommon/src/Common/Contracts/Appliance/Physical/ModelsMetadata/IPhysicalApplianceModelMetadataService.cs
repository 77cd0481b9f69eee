using Replay.Common.Contracts.Appliance.Physical.ModelsMetadata.XmlContracts;

namespace Replay.Common.Contracts.Appliance.Physical.ModelsMetadata
{
    /// <summary>
    /// What each physical appliance model plans for its enclosures: the disk groups (Windows Backup, RASR, repository,
    /// virtual standby) with their labels, sizes, RAID levels and partition styles.
    /// </summary>
    public interface IPhysicalApplianceModelMetadataService
    {
        /// <summary>
        /// The disk group <paramref name="diskGroupName"/> (WINBCK, BMR, REPO, VM) of the enclosure named <paramref name="enclosureName"/>.
        /// </summary>
        DiskGroup GetDiskGroup(string enclosureName, string diskGroupName);
    }
}
