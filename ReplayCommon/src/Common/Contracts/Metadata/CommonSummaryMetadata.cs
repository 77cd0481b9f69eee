using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata
{
    [DataContract(Name = "commonSummaryMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CommonSummaryMetadata
    {
        /// <summary>The id of the machine (agent) the metadata describes.</summary>
        [DataMember(Name = "agentId", Order = 1)]
        public Guid AgentId { get; set; }

        /// <summary>The volumes of the machine.</summary>
        [DataMember(Name = "volumes", Order = 2)]
        public Replay.Common.Contracts.Metadata.Storage.VolumesCollection Volumes { get; set; }

        /// <summary>The kind of virtual machine the machine is (Physical when it is none).</summary>
        [DataMember(Name = "virtualMachineType", Order = 3)]
        public VirtualMachineType VirtualMachineType { get; set; }
    }
}
