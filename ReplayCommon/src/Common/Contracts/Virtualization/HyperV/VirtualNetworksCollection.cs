using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// The names of the virtual switches of a Hyper-V host.
    /// </summary>
    [CollectionDataContract(Name = "virtualNetworks", Namespace = "http://ralridor.com/management/api/2010/05", ItemName = "virtualNetwork")]
    public class VirtualNetworksCollection : List<string>
    {
        public VirtualNetworksCollection()
        {
        }

        public VirtualNetworksCollection(IEnumerable<string> items)
            : base(items)
        {
        }
    }
}
