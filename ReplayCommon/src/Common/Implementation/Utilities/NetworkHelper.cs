using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// Host names, addresses and ports: which names are this machine, what a name resolves to,
    /// which port is free.
    /// </summary>
    public class NetworkHelper : INetworkHelper
    {
        private const int PingTimeoutMilliseconds = 3000;
        private const int ConnectTimeoutMilliseconds = 5000;

        public bool IsLocalHost(string hostName)
        {
            return IsLocalHostStatic(hostName);
        }

        /// <summary>
        /// Whether the name is "localhost", a loopback address, this machine's name (short or fully
        /// qualified) or one of its addresses.
        /// </summary>
        public static bool IsLocalHostStatic(string hostName)
        {
            if (string.IsNullOrWhiteSpace(hostName))
            {
                return false;
            }

            if (IsLoopbackOrMachineName(hostName))
            {
                return true;
            }

            var localAddresses = GetLocalAddresses();
            IPAddress address;
            if (IPAddress.TryParse(hostName.Trim(), out address))
            {
                return localAddresses.Contains(address);
            }

            try
            {
                return Dns.GetHostAddresses(hostName.Trim()).Any(a => IPAddress.IsLoopback(a) || localAddresses.Contains(a));
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Whether the name is "localhost", a loopback address or this machine's name, without asking DNS.
        /// </summary>
        public static bool IsLoopbackOrMachineName(string hostName)
        {
            if (string.IsNullOrWhiteSpace(hostName))
            {
                return false;
            }

            var name = hostName.Trim();
            IPAddress address;
            if (IPAddress.TryParse(name, out address))
            {
                return IPAddress.IsLoopback(address);
            }

            if (string.Equals(name, "localhost", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, ".", StringComparison.Ordinal))
            {
                return true;
            }

            var machineName = Environment.MachineName;
            return string.Equals(name, machineName, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name.Split('.')[0], machineName, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, GetFullyQualifiedLocalName(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The first IPv4 address of this machine that is up and not loopback; the loopback address when there is none.
        /// </summary>
        public static string GetLocalIPStatic()
        {
            var address = GetLocalAddresses()
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                .FirstOrDefault();

            return (address ?? IPAddress.Loopback).ToString();
        }

        /// <summary>
        /// The IPv4 address (or else the first address) that a host name resolves to; an address is returned as is.
        /// </summary>
        /// <exception cref="SocketException">The name does not resolve.</exception>
        public static string GetIPAddress(string hostName)
        {
            if (string.IsNullOrWhiteSpace(hostName))
            {
                throw new ArgumentException("Host name is empty", "hostName");
            }

            IPAddress address;
            if (IPAddress.TryParse(hostName.Trim(), out address))
            {
                return address.ToString();
            }

            var addresses = Dns.GetHostAddresses(hostName.Trim());
            var result = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
            if (result == null)
            {
                throw new SocketException((int)SocketError.HostNotFound);
            }

            return result.ToString();
        }

        /// <summary>
        /// The DNS host name of a host name or address; the value itself when DNS does not know it.
        /// </summary>
        public static string GetHostName(string hostNameOrAddress)
        {
            if (string.IsNullOrWhiteSpace(hostNameOrAddress))
            {
                return hostNameOrAddress;
            }

            try
            {
                return Dns.GetHostEntry(hostNameOrAddress.Trim()).HostName;
            }
            catch (SocketException)
            {
                return hostNameOrAddress;
            }
            catch (ArgumentException)
            {
                return hostNameOrAddress;
            }
        }

        /// <summary>
        /// Every name and address under which a machine is known: the name given, its DNS host
        /// name, its short name and its addresses. For this machine, its local names and addresses too.
        /// </summary>
        public static ICollection<string> GetMachineAddresses(string hostName)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(hostName))
            {
                return result.ToList();
            }

            var name = hostName.Trim();
            result.Add(name);

            try
            {
                var entry = Dns.GetHostEntry(name);
                result.Add(entry.HostName);
                result.Add(entry.HostName.Split('.')[0]);
                foreach (var alias in entry.Aliases)
                {
                    result.Add(alias);
                }

                foreach (var address in entry.AddressList)
                {
                    result.Add(address.ToString());
                }
            }
            catch (SocketException)
            {
            }
            catch (ArgumentException)
            {
            }

            if (IsLocalHostStatic(name))
            {
                result.Add(Environment.MachineName);
                result.Add(GetFullyQualifiedLocalName());
                foreach (var address in GetLocalAddresses())
                {
                    result.Add(address.ToString());
                }
            }

            return result.Where(n => !string.IsNullOrEmpty(n)).ToList();
        }

        public static NetworkInfo GetNetworkInfo(Uri hostUri, string fullyQualifiedDomainName)
        {
            var names = new List<string>();
            if (hostUri != null)
            {
                names.AddRange(GetMachineAddresses(hostUri.Host));
            }

            if (!string.IsNullOrWhiteSpace(fullyQualifiedDomainName))
            {
                names.AddRange(GetMachineAddresses(fullyQualifiedDomainName));
            }

            return new NetworkInfo(names);
        }

        /// <summary>
        /// The servers that may own a path: for a UNC path (\\server\share\...) the server's
        /// names and addresses; nothing for a local path.
        /// </summary>
        public static IEnumerable<string> GetPossibleOwnersFor(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !path.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return Enumerable.Empty<string>();
            }

            var server = path.TrimStart('\\').Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (string.IsNullOrEmpty(server) || server == "?" || server == ".")
            {
                return Enumerable.Empty<string>();
            }

            return UnifyAddresses(new List<string> { server });
        }

        /// <summary>
        /// One name per machine: each name or address is replaced by its DNS host name (or kept
        /// when DNS does not know it), and names that come out the same are given once.
        /// </summary>
        public static ICollection<string> UnifyAddresses(ICollection<string> addresses)
        {
            var result = new List<string>();
            if (addresses == null)
            {
                return result;
            }

            foreach (var address in addresses.Where(a => !string.IsNullOrWhiteSpace(a)))
            {
                var hostName = GetHostName(address);
                if (!result.Contains(hostName, StringComparer.OrdinalIgnoreCase))
                {
                    result.Add(hostName);
                }
            }

            return result;
        }

        /// <summary>
        /// The given port when nothing listens on it here, else the next free one above it.
        /// </summary>
        public static uint GetNextAvailablePortStatic(uint port)
        {
            var used = new HashSet<int>(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(e => e.Port));
            var candidate = port;
            while (candidate <= IPEndPoint.MaxPort && used.Contains((int)candidate))
            {
                candidate++;
            }

            if (candidate > IPEndPoint.MaxPort)
            {
                throw new InvalidOperationException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "No free port at or above {0}", port));
            }

            return candidate;
        }

        /// <summary>
        /// Splits "DOMAIN\user" or "user@domain" into its domain and user; a plain user name gives an empty domain.
        /// </summary>
        public static void ParseLoginStatic(string login, out string domain, out string user)
        {
            domain = string.Empty;
            user = login ?? string.Empty;
            if (string.IsNullOrEmpty(login))
            {
                return;
            }

            var backslash = login.IndexOf('\\');
            if (backslash >= 0)
            {
                domain = login.Substring(0, backslash);
                user = login.Substring(backslash + 1);
                return;
            }

            var at = login.LastIndexOf('@');
            if (at >= 0)
            {
                user = login.Substring(0, at);
                domain = login.Substring(at + 1);
            }
        }

        /// <summary>
        /// Connects to the port of the host, so that a closed port or an unknown host throws <see cref="SocketException"/>.
        /// </summary>
        public static void CheckHostAddress(string hostName, int port)
        {
            using (var client = new TcpClient())
            {
                var result = client.BeginConnect(hostName, port, null, null);
                if (!result.AsyncWaitHandle.WaitOne(ConnectTimeoutMilliseconds))
                {
                    throw new SocketException((int)SocketError.TimedOut);
                }

                client.EndConnect(result);
            }
        }

        /// <summary>
        /// Whether the host answers a ping.
        /// </summary>
        public static bool CheckIfHostIsAccessible(string hostName)
        {
            if (string.IsNullOrWhiteSpace(hostName))
            {
                return false;
            }

            try
            {
                using (var ping = new Ping())
                {
                    return ping.Send(hostName.Trim(), PingTimeoutMilliseconds).Status == IPStatus.Success;
                }
            }
            catch (PingException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        private static HashSet<IPAddress> GetLocalAddresses()
        {
            var result = new HashSet<IPAddress> { IPAddress.Loopback, IPAddress.IPv6Loopback };
            try
            {
                foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up))
                {
                    foreach (var unicast in networkInterface.GetIPProperties().UnicastAddresses)
                    {
                        result.Add(unicast.Address);
                    }
                }
            }
            catch (NetworkInformationException)
            {
            }

            return result;
        }

        private static string GetFullyQualifiedLocalName()
        {
            try
            {
                var domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                return string.IsNullOrEmpty(domain) ? Environment.MachineName : Environment.MachineName + "." + domain;
            }
            catch (NetworkInformationException)
            {
                return Environment.MachineName;
            }
        }
    }
}
