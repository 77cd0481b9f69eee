using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Agent.Contracts.HyperV.Protection
{
    /// <summary>
    /// Asks a Hyper-V host's agent to stop protecting volumes of a machine: each volume's GUID name with its files.
    /// </summary>
    [DataContract(Name = "volumesUnprotectRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumesUnprotectRequest
    {
        public VolumesUnprotectRequest()
        {
            Volumes = new Dictionary<string, VolumeFilesCollection>();
        }

        [DataMember(Name = "virtualMachineId")]
        public Guid VirtualMachineId { get; set; }

        [DataMember(Name = "volumes")]
        public Dictionary<string, VolumeFilesCollection> Volumes { get; set; }
    }
}
