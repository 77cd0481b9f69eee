using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Limitation
{
    /// <summary>
    /// How many rollups an edition runs at once, and whether it keeps the default retention policy only.
    /// </summary>
    [DataContract(Name = "rollupLimitations", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RollupLimitations
    {
        /// <summary>
        /// Whether the edition limits this at all.
        /// </summary>
        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [DataMember(Name = "isNumberOfSimultaneousRollupsLimited")]
        public bool IsNumberOfSimultaneousRollupsLimited { get; set; }

        [DataMember(Name = "maxNumberOfSimultaneousRollups")]
        public uint MaxNumberOfSimultaneousRollups { get; set; }

        [DataMember(Name = "defaultOnlyRetentionPolicy")]
        public bool DefaultOnlyRetentionPolicy { get; set; }

        public bool IsEnabled()
        {
            return Enabled;
        }
    }
}
