using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Limitation
{
    /// <summary>
    /// Which SQL Server attachability checks an edition permits.
    /// </summary>
    [DataContract(Name = "attachabilityLimitations", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AttachabilityLimitations
    {
        /// <summary>
        /// Whether the edition limits this at all.
        /// </summary>
        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [DataMember(Name = "isScheduledAttachabilityPermitted")]
        public bool IsScheduledAttachabilityPermitted { get; set; }

        [DataMember(Name = "isForceAttachabilityPermitted")]
        public bool IsForceAttachabilityPermitted { get; set; }

        public bool IsEnabled()
        {
            return Enabled;
        }
    }
}
