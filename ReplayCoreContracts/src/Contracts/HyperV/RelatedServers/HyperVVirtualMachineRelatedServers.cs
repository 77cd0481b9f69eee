using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.HyperV.RelatedServers
{
    /// <summary>
    /// The servers a Hyper-V virtual machine (or a cluster's shared disks) depends on, per volume and in all.
    /// </summary>
    [DataContract(Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVVirtualMachineRelatedServers
    {
        public HyperVVirtualMachineRelatedServers()
        {
            RelatedSmbServers = new ServerInfoCollection();
            VolumesRelatedServers = new VolumeRelatedServersCollection();
        }

        [DataMember]
        public Guid VirtualMachineAgentId { get; set; }

        /// <summary>
        /// Every SMB server that holds files of the machine, each once.
        /// </summary>
        [DataMember]
        public ServerInfoCollection RelatedSmbServers { get; set; }

        [DataMember]
        public VolumeRelatedServersCollection VolumesRelatedServers { get; set; }

        /// <summary>
        /// The volumes whose files lie on SMB servers.
        /// </summary>
        public IEnumerable<VolumeRelatedServers> VolumesRelatedSmbServers
        {
            get { return VolumesRelatedServers.Where(v => v.RelationType == ServerRelationType.SmbServer); }
        }
    }
}
