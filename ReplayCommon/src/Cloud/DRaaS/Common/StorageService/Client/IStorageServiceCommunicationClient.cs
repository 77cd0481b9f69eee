namespace Cloud.DRaaS.Common.StorageService.Client
{
    /// <summary>
    /// The connection of a storage service client to the cloud storage service.
    /// </summary>
    public interface IStorageServiceCommunicationClient
    {
        string ServiceAddress { get; }

        /// <summary>
        /// Whether the service answers on the connection.
        /// </summary>
        bool IsConnectionAlive();

        /// <summary>
        /// Sends one composed request of the named operation and returns the composed response.
        /// </summary>
        byte[] Send(string operation, byte[] request);
    }
}
