/*
 * Extends the appliance health with the disk subsystem and the hardware. Its override yields the
 * base parts first and then these two, each only when present, so the overall status is the worst
 * of up to five statuses.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Appliance.Health
{
    [DataContract(Name = "physicalApplianceHealthStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PhysicalApplianceHealthStatus : ApplianceHealthStatus
    {
        [DataMember(Name = "disksSubsystemHealth")]
        public DisksSubsystemHealthStatus DisksSubsystemHealth { get; set; }

        [DataMember(Name = "applianceHardwareHealth")]
        public ApplianceHardwareHealthStatus ApplianceHardwareHealth { get; set; }

        protected override IEnumerable<HealthStatus> ComponentStatuses()
        {
            foreach (var status in base.ComponentStatuses())
            {
                yield return status;
            }

            // For example, base parts at Healthy (3) and disks at Warning (5), with no hardware
            // object, give Warning overall.
            if (DisksSubsystemHealth != null)
            {
                yield return DisksSubsystemHealth.Status;
            }

            if (ApplianceHardwareHealth != null)
            {
                yield return ApplianceHardwareHealth.Status;
            }
        }
    }
}
