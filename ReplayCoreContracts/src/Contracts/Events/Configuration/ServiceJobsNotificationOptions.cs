using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.Configuration
{
    /// <summary>
    /// Whether events of the core's own service jobs are notified.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events/configuration")]
    public class ServiceJobsNotificationOptions : AlertNotificationMethodOptionsBase
    {
    }
}
