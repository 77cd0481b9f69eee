using System.Collections.Generic;
using Replay.Common.Contracts.ApplicationId;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// The addresses of a machine (core or agent), each as text in <see cref="IPAddress.Address"/>.
    /// </summary>
    public class IPAddressesCollection : List<IPAddress>
    {
        public IPAddressesCollection()
        {
        }

        public IPAddressesCollection(IEnumerable<IPAddress> collection)
            : base(collection)
        {
        }
    }
}
