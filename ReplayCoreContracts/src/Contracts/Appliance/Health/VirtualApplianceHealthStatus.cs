/*
 * Extends the appliance health with the hypervisor storage. Its override yields the base parts and
 * then this one when present, so the overall status is the worst of up to four statuses. For
 * example, Error (7) here outweighs Healthy (3) elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Appliance.Health
{
    [DataContract(Name = "virtualApplianceHealthStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualApplianceHealthStatus : ApplianceHealthStatus
    {
        [DataMember(Name = "hypervisorStorageHealth")]
        public HypervisorStorageHealthStatus HypervisorStorageHealth { get; set; }

        protected override IEnumerable<HealthStatus> ComponentStatuses()
        {
            foreach (var status in base.ComponentStatuses())
            {
                yield return status;
            }

            if (HypervisorStorageHealth != null)
            {
                yield return HypervisorStorageHealth.Status;
            }
        }
    }
}
