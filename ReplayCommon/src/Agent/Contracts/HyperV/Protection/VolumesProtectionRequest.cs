using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Agent.Contracts.HyperV.Protection
{
    /// <summary>
    /// Asks a Hyper-V host's agent to protect (or update the protection of) volumes of one of its machines.
    /// </summary>
    [DataContract(Name = "volumesProtectionRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumesProtectionRequest
    {
        public VolumesProtectionRequest()
        {
        }

        public VolumesProtectionRequest(VolumeNameCollection volumes, Guid virtualMachineId)
        {
            Volumes = volumes;
            VirtualMachineId = virtualMachineId;
        }

        [DataMember(Name = "volumes")]
        public VolumeNameCollection Volumes { get; set; }

        [DataMember(Name = "virtualMachineId")]
        public Guid VirtualMachineId { get; set; }
    }
}
