/*
 * Names a remote target Core for an event, either by its id or by its display name; each
 * constructor sets only one of the two and leaves the other untouched.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Replication.Pairing
{
    /// <summary>
    /// A remote target (slave) Core, by id or by display name.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class RemoteSlaveCoreEventDetailsInfo : EventDetailsInfo
    {
        public RemoteSlaveCoreEventDetailsInfo()
        {
        }

        public RemoteSlaveCoreEventDetailsInfo(Guid remoteSlaveCoreId)
        {
            RemoteSlaveCoreId = remoteSlaveCoreId;
        }

        public RemoteSlaveCoreEventDetailsInfo(string remoteSlaveCoreName)
        {
            RemoteSlaveCoreName = remoteSlaveCoreName;
        }
    }
}
