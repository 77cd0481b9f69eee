namespace Cloud.DRaaS.Common.StorageService.Client
{
    /// <summary>
    /// A file the cloud storage service holds open for this client; it stays open while the client keeps it alive.
    /// </summary>
    public interface IRemoteFileHandle
    {
        string FileName { get; }

        /// <summary>
        /// The service's id of this opening of the file.
        /// </summary>
        string HandleId { get; }

        /// <summary>
        /// The size of the file in bytes.
        /// </summary>
        ulong Size { get; }
    }
}
