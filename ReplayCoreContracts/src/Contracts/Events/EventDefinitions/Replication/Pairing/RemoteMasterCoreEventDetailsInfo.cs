/*
 * Serializable payload naming a remote master Core either by Guid or by name; each constructor
 * sets only one of the two properties, both inherited from EventDetailsInfo.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Replication.Pairing
{
    /// <summary>
    /// A remote source (master) Core, by id or by display name.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class RemoteMasterCoreEventDetailsInfo : EventDetailsInfo
    {
        public RemoteMasterCoreEventDetailsInfo()
        {
        }

        public RemoteMasterCoreEventDetailsInfo(Guid remoteMasterCoreId)
        {
            RemoteMasterCoreId = remoteMasterCoreId;
        }

        /// <summary>
        /// This overload and the Guid one are exclusive: here the id keeps its default.
        /// </summary>
        public RemoteMasterCoreEventDetailsInfo(string remoteMasterCoreName)
        {
            RemoteMasterCoreName = remoteMasterCoreName;
        }
    }
}
