using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Replay.Common.Contracts.NetworkScanner;

namespace Replay.Common.Implementation.NetworkScanner
{
    /// <summary>
    /// Resolves names and addresses through DNS.
    /// </summary>
    public class NetworkScannerService : INetworkScannerService
    {
        public string GetIpAddressByHostName(string hostName)
        {
            try
            {
                var address = Dns.GetHostAddresses(hostName).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                return address == null ? string.Empty : address.ToString();
            }
            catch (SocketException)
            {
                return string.Empty;
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }
        }

        public string GetHostNameByIpAddress(string ipAddress)
        {
            IPAddress address;
            if (!IPAddress.TryParse(ipAddress, out address))
            {
                return string.Empty;
            }

            try
            {
                return Dns.GetHostEntry(address).HostName ?? string.Empty;
            }
            catch (SocketException)
            {
                return string.Empty;
            }
        }
    }
}
