/*
 * Holds the details shared by the mount check events. The constructor sets only the recovery point
 * name. MailStoreName and DatabaseFile are serialized too, but callers must assign them after
 * construction, or they stay null. Agent-level and store-level events use this same type, so
 * either group of fields may be empty.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Exchange
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class MountabilityCheckJobEventDetailsInfo : EventDetailsInfo
    {
        public MountabilityCheckJobEventDetailsInfo()
        {
        }

        public MountabilityCheckJobEventDetailsInfo(string recoveryPointName)
        {
            RecoveryPointName = recoveryPointName;
        }

        [DataMember]
        public string RecoveryPointName { get; set; }

        [DataMember]
        public string MailStoreName { get; set; }

        [DataMember]
        public string DatabaseFile { get; set; }
    }
}
