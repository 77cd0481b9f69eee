/*
 * Holds the agent-level checksum check details, which is only a recovery point name. The name is
 * set through the constructor or the serialized property. The parameterless constructor leaves it
 * null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Exchange
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class ChecksumCheckEventDetailsInfo : EventDetailsInfo
    {
        public ChecksumCheckEventDetailsInfo()
        {
        }

        public ChecksumCheckEventDetailsInfo(string recoveryPointName)
        {
            RecoveryPointName = recoveryPointName;
        }

        [DataMember]
        public string RecoveryPointName { get; set; }
    }
}
