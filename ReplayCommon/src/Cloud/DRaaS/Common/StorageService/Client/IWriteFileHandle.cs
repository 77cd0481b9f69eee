using Cloud.DRaaS.Common.Contracts.Nas;

namespace Cloud.DRaaS.Common.StorageService.Client
{
    /// <summary>
    /// A snapshot file the cloud storage service has open for an upload.
    /// </summary>
    public interface IWriteFileHandle
    {
        FileHandleId FileHandleId { get; }
    }
}
