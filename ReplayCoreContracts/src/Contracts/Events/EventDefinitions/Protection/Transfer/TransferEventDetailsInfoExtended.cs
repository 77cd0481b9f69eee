using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Transfer
{
    /// <summary>
    /// The details of a transfer event that names the machine by the name given with it (a machine
    /// the Core may not know by that name any more).
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class TransferEventDetailsInfoExtended : TransferEventDetailsInfo
    {
        [DataMember]
        public string AgentName { get; set; }
    }
}
