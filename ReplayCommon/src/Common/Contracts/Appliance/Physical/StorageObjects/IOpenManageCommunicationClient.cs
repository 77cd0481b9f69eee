namespace Replay.Common.Contracts.Appliance.Physical.StorageObjects
{
    /// <summary>
    /// The client of the server's hardware management software: the status of the storage controllers and of the chassis.
    /// </summary>
    public interface IOpenManageCommunicationClient
    {
        OpenManageStorageControllerDetailsCollection GetStorageControllerDetails();

        OpenManageStatus GetMainSystemChassisStatus();
    }
}
