using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.ApplicationId;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// The IP addresses of a machine.
    /// </summary>
    [CollectionDataContract(Name = "iPAddresses", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class IPAddressesCollection : List<IPAddress>
    {
        public IPAddressesCollection()
        {
        }

        public IPAddressesCollection(IEnumerable<IPAddress> items)
            : base(items)
        {
        }
    }
}
