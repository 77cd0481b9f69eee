using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Clouds
{
    /// <summary>
    /// An event about the cloud accounts of this Core.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class CloudEventDetailsInfo : EventDetailsInfo
    {
    }
}
