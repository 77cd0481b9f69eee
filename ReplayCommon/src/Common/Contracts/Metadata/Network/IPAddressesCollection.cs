using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Network
{
    /// <summary>
    /// The IP addresses of a machine, as text.
    /// </summary>
    [CollectionDataContract(Name = "ipAddressesCollection", ItemName = "ipAddress", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class IPAddressesCollection : List<string>
    {
    }
}
