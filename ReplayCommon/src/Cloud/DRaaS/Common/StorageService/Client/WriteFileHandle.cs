using Cloud.DRaaS.Common.Contracts.Nas;

namespace Cloud.DRaaS.Common.StorageService.Client
{
    /// <summary>
    /// A snapshot file opened for upload, as the service answers its creation.
    /// </summary>
    public class WriteFileHandle : IWriteFileHandle
    {
        public WriteFileHandle(FileHandleId fileHandleId)
        {
            FileHandleId = fileHandleId;
        }

        public FileHandleId FileHandleId { get; private set; }
    }
}
