/*
 * Serializable details for a skipped nightly rollup that hold just the reason string. No machine
 * or job fields are set here, and the parameterless constructor leaves Reason null.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Rollup
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class NightlyRollupSkippedEventDetailsInfo : EventDetailsInfo
    {
        public NightlyRollupSkippedEventDetailsInfo()
        {
        }

        public NightlyRollupSkippedEventDetailsInfo(string reason)
        {
            Reason = reason;
        }

        /// <summary>
        /// Why the nightly rollup was skipped.
        /// </summary>
        [DataMember]
        public string Reason { get; set; }
    }
}
