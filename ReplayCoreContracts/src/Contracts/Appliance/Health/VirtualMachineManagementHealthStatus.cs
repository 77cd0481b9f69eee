/*
 * Holds one health status for virtual machine management. ApplianceHealthStatus counts it toward
 * the overall status whenever this object is present.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Appliance.Health
{
    [DataContract(Name = "virtualMachineManagementHealthStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualMachineManagementHealthStatus
    {
        [DataMember(Name = "status")]
        public HealthStatus Status { get; set; }
    }
}
