/*
 * List of notification groups serialized as a collection contract; AgentAlertSettings and
 * AlertingPolicy each hold one. The copying constructor copies references, so the groups
 * themselves are shared.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.Configuration
{
    [CollectionDataContract(Namespace = "http://replay.com/events/configuration")]
    public class AlertNotificationGroupsCollection : List<AlertNotificationGroup>
    {
        public AlertNotificationGroupsCollection()
        {
        }

        public AlertNotificationGroupsCollection(IEnumerable<AlertNotificationGroup> collection)
            : base(collection)
        {
        }
    }
}
