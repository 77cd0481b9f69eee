/*
 * Details of a nightly attachability job that was not run, holding the reason as a serialized
 * member. The parameterless constructor leaves Reason null until it is set or deserialized.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Events.EventDefinitions.Attachability.Nightly
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class NightlyAttachabilityJobWasNotRunEventDetailsInfo : EventDetailsInfo
    {
        public NightlyAttachabilityJobWasNotRunEventDetailsInfo()
        {
        }

        public NightlyAttachabilityJobWasNotRunEventDetailsInfo(string reason)
        {
            Reason = reason;
        }

        [DataMember]
        public string Reason { get; set; }
    }
}
