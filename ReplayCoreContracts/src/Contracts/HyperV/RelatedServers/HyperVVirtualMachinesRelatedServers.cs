using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.HyperV.RelatedServers
{
    /// <summary>
    /// The servers that the virtual machines of a Hyper-V host or cluster depend on.
    /// </summary>
    [DataContract(Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVVirtualMachinesRelatedServers
    {
        public HyperVVirtualMachinesRelatedServers()
        {
            RelatedSmbServers = new ServerInfoCollection();
            VirtualMachineRelatedServersCollection = new List<HyperVVirtualMachineRelatedServers>();
        }

        [DataMember]
        public ServerInfoCollection RelatedSmbServers { get; set; }

        [DataMember]
        public List<HyperVVirtualMachineRelatedServers> VirtualMachineRelatedServersCollection { get; set; }
    }
}
