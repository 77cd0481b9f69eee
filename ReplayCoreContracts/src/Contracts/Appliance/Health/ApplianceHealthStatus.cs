/*
 * Gathers the health of the appliance's parts and works out the overall status as the worst of
 * them. The base class reports three parts. The virtual and physical subclasses add their own
 * parts by overriding ComponentStatuses, and the overall status uses whatever the most derived
 * override yields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Appliance.Health
{
    /// <summary>
    /// KnownType lets the serializer send and receive both subclasses wherever this base type is
    /// declared.
    /// </summary>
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

        /// <summary>
        /// The worst status of the parts of the appliance that report one; Unknown when none does.
        /// </summary>
        public HealthStatus ApplianceOverallStatus
        {
            // The property has no DataMember, so it is not serialized and is computed again from
            // the current part statuses on each read.
            get
            {
                // ToList runs the iterator once, so Any and Max do not each walk the parts again.
                var statuses = ComponentStatuses().ToList();
                // Max compares the enum's numbers, so Healthy (3) and Warning (5) give Warning.
                return statuses.Any() ? statuses.Max() : HealthStatus.Unknown;
            }
        }

        /// <summary>
        /// Each part left null is skipped, so it neither worsens nor improves the result.
        /// </summary>
        protected virtual IEnumerable<HealthStatus> ComponentStatuses()
        {
            if (BareMetalRestoreHealth != null)
            {
                yield return BareMetalRestoreHealth.Status;
            }

            if (VirtualMachineManagementHealth != null)
            {
                yield return VirtualMachineManagementHealth.Status;
            }

            if (ProvisioningHealth != null)
            {
                yield return ProvisioningHealth.Status;
            }
        }
    }
}
