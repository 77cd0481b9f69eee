using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Appliance.Health
{
    [DataContract(Name = "applianceHealthStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    [KnownType(typeof(VirtualApplianceHealthStatus))]
    [KnownType(typeof(PhysicalApplianceHealthStatus))]
    public class ApplianceHealthStatus
    {
        [DataMember(Name = "bareMetalRestoreHealth")]
        public BareMetalRestoreHealthStatus BareMetalRestoreHealth { get; set; }

        [DataMember(Name = "virtualMachineManagementHealth")]
        public VirtualMachineManagementHealthStatus VirtualMachineManagementHealth { get; set; }

        [DataMember(Name = "provisioningHealth")]
        public ProvisioningHealthStatus ProvisioningHealth { get; set; }
    }
}
