using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.PersistCoreState
{
    /// <summary>
    /// The scheduled job that saves the Core state could not be started.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class ScheduledPersistCoreStateStartFailedEventDetailsInfo : EventDetailsInfo
    {
        /// <summary>
        /// Why the job could not be started.
        /// </summary>
        [DataMember]
        public string Reason { get; set; }
    }
}
