namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// The service that reads the storage (disks and volumes) of the machine it runs on.
    /// </summary>
    public interface IStorageService
    {
    }
}
