/*
 * Details shared by the nightly attachability job events. The class adds no members, so only what
 * the base details type carries is serialized.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Events.EventDefinitions.Attachability.Nightly
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class NightlyAttachabilityJobEventDetailsInfo : EventDetailsInfo
    {
        public NightlyAttachabilityJobEventDetailsInfo()
        {
        }
    }
}
