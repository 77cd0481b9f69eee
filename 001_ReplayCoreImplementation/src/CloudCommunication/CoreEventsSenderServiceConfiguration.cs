using System;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.CloudCommunication
{
    /// <summary>
    /// How far the events sender has got: the window of new events being sent and the pointer
    /// inside it, and the boundary below which older events are still to be sent.
    /// </summary>
    [Serializable]
    [DataContract(Name = "coreEventsSenderServiceConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CoreEventsSenderServiceConfiguration
    {
        [DataMember(Name = "sendingNewEventsStartTime")]
        public DateTime SendingNewEventsStartTime { get; set; }

        [DataMember(Name = "sendingNewEventsPointer")]
        public DateTime SendingNewEventsPointer { get; set; }

        [DataMember(Name = "sendingNewEventsEndTime")]
        public DateTime SendingNewEventsEndTime { get; set; }

        [DataMember(Name = "sendingOldEventsEndTime")]
        public DateTime SendingOldEventsEndTime { get; set; }
    }
}
