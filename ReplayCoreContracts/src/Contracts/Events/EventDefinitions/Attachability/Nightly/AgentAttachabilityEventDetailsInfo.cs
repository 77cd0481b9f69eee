using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Attachability.Nightly
{
    /// <summary>
    /// The details of the events of the nightly attachability check of one agent's databases.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class AgentAttachabilityEventDetailsInfo : EventDetailsInfo
    {
    }
}
