namespace Replay.Common.Contracts.NetworkScanner
{
    /// <summary>
    /// Name resolution of the machines of the network.
    /// </summary>
    public interface INetworkScannerService
    {
        /// <summary>
        /// The first IPv4 address the host name resolves to; empty when it does not resolve.
        /// </summary>
        string GetIpAddressByHostName(string hostName);

        /// <summary>
        /// The host name the address resolves to; empty when it does not resolve.
        /// </summary>
        string GetHostNameByIpAddress(string ipAddress);
    }
}
