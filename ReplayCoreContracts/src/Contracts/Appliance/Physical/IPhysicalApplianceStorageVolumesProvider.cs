namespace Replay.Core.Contracts.Appliance.Physical
{
    /// <summary>
    /// The volumes of the physical appliance, all or those a repository's files lie on.
    /// </summary>
    public interface IPhysicalApplianceStorageVolumesProvider
    {
        PhysicalApplianceStorageVolumeCollection GetApplianceVolumes();

        PhysicalApplianceStorageVolumeCollection GetApplianceVolumesByRepository(string repositoryId);
    }
}
