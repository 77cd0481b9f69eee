using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.HyperV
{
    /// <summary>
    /// A Hyper-V host, cluster or machine by its display name.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class HyperVEventDetailsInfo : EventDetailsInfo
    {
        public HyperVEventDetailsInfo()
        {
        }

        public HyperVEventDetailsInfo(string displayName)
        {
            AgentDisplayName = displayName;
        }
    }
}
