/*
 * Holds one health status for the hypervisor storage. VirtualApplianceHealthStatus counts it
 * toward the overall status whenever this object is present.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Appliance.Health
{
    [DataContract(Name = "hypervisorStorageHealthStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HypervisorStorageHealthStatus
    {
        [DataMember(Name = "status")]
        public HealthStatus Status { get; set; }
    }
}
