using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Limitation
{
    /// <summary>
    /// For how many machines an edition keeps virtual standby machines.
    /// </summary>
    [DataContract(Name = "virtualStandbyLimitations", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualStandbyLimitations
    {
        /// <summary>
        /// Whether the edition limits this at all.
        /// </summary>
        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [DataMember(Name = "maxAllowedNumberOfAgents")]
        public uint MaxAllowedNumberOfAgents { get; set; }

        public bool IsEnabled()
        {
            return Enabled;
        }
    }
}
