using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.Configuration
{
    /// <summary>
    /// Whether the events of a group are marked as alerts.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events/configuration")]
    public class AlertNotificationOptions : AlertNotificationMethodOptionsBase
    {
    }
}
