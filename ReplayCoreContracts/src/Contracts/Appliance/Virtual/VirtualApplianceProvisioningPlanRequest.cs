using System;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Appliance.Ftbu.DataServices;

namespace Replay.Core.Contracts.Appliance.Virtual
{
    /// <summary>
    /// A provisioning plan of a virtual appliance, in one storage location of the hypervisor.
    /// </summary>
    [DataContract(Name = "virtualApplianceProvisioningPlanRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualApplianceProvisioningPlanRequest : ProvisioningPlanRequest
    {
        [DataMember(Name = "targetStorageLocationId")]
        public Guid TargetStorageLocationId { get; set; }
    }
}
