using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines
{
    /// <summary>
    /// A protection pause of a machine with its start and end.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class ProtectionForPeriodEventDetailsInfo : ProtectionEventDetailsInfo
    {
        public ProtectionForPeriodEventDetailsInfo()
        {
        }

        public ProtectionForPeriodEventDetailsInfo(Guid agentId, string pauseStartTime, string pauseEndTime)
            : base(agentId)
        {
            PauseStartTime = pauseStartTime;
            PauseEndTime = pauseEndTime;
        }

        /// <summary>
        /// Local time the pause began, as shown to the user.
        /// </summary>
        [DataMember]
        public string PauseStartTime { get; set; }

        /// <summary>
        /// Local time the pause ends, as shown to the user.
        /// </summary>
        [DataMember]
        public string PauseEndTime { get; set; }
    }
}
