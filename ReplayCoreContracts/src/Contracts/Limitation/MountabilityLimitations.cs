using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Limitation
{
    /// <summary>
    /// Which Exchange mountability checks an edition permits.
    /// </summary>
    [DataContract(Name = "mountabilityLimitations", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MountabilityLimitations
    {
        /// <summary>
        /// Whether the edition limits this at all.
        /// </summary>
        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [DataMember(Name = "isScheduledMountabilityPermitted")]
        public bool IsScheduledMountabilityPermitted { get; set; }

        [DataMember(Name = "isForceMountabilityPermitted")]
        public bool IsForceMountabilityPermitted { get; set; }

        public bool IsEnabled()
        {
            return Enabled;
        }
    }
}
