using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Limitation
{
    /// <summary>
    /// How often an edition may snapshot a protected machine.
    /// </summary>
    [DataContract(Name = "protectionLimitations", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ProtectionLimitations
    {
        /// <summary>
        /// Whether the edition limits this at all.
        /// </summary>
        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [DataMember(Name = "minSnapshotInterval")]
        public TimeSpan MinSnapshotInterval { get; set; }

        public bool IsEnabled()
        {
            return Enabled;
        }
    }
}
