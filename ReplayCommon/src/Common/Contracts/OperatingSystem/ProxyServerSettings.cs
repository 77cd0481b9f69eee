/*
 * Carries the proxy's address, port and local-bypass flag to
 * IOperatingSystemService.SetProxyServer; the DataMember names set the serialized field names, so
 * renaming a property leaves the wire format unchanged.
 */
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.OperatingSystem
{
    /// <summary>
    /// The proxy server the machine reaches the internet through.
    /// </summary>
    [DataContract(Name = "proxyServerSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ProxyServerSettings
    {
        [DataMember(Name = "address")]
        public string Address { get; set; }

        [DataMember(Name = "port")]
        public int Port { get; set; }

        [DataMember(Name = "bypassForLocalAddresses")]
        public bool BypassForLocalAddresses { get; set; }
    }
}
