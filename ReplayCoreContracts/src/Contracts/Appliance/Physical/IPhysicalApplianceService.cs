namespace Replay.Core.Contracts.Appliance.Physical
{
    /// <summary>
    /// The physical appliance: its repositories and volumes on the RAID controller.
    /// </summary>
    public interface IPhysicalApplianceService : IApplianceServiceBase
    {
        PhysicalApplianceStorageVolumeCollection GetApplianceVolumes();

        PhysicalApplianceStorageVolumeCollection GetApplianceVolumesByRepository(string repositoryId);
    }
}
