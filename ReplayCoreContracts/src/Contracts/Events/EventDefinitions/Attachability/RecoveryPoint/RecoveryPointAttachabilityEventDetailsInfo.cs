/*
 * Details of a recovery point attachability event, holding only the recovery point name as a
 * serialized member. The parameterless constructor leaves the name null until it is set or
 * deserialized.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Events.EventDefinitions.Attachability.RecoveryPoint
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class RecoveryPointAttachabilityEventDetailsInfo : EventDetailsInfo
    {
        public RecoveryPointAttachabilityEventDetailsInfo()
        {
        }

        public RecoveryPointAttachabilityEventDetailsInfo(string recoveryPointName)
        {
            RecoveryPointName = recoveryPointName;
        }

        [DataMember]
        public string RecoveryPointName { get; set; }
    }
}
