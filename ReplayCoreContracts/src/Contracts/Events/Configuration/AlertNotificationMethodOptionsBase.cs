using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.Configuration
{
    /// <summary>
    /// The options of one way of notifying about alerts; each way can be switched on or off.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events/configuration")]
    public abstract class AlertNotificationMethodOptionsBase
    {
        [DataMember]
        public bool Enabled { get; set; }
    }
}
