/*
 * A data contract for the server-log collection events that adds no members to EventDetailsInfo.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.ServerLogs
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class CollectServerLogsEventDetailsInfo : EventDetailsInfo
    {
    }
}
