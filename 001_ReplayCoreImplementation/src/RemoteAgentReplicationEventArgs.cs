using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation
{
    public class RemoteAgentReplicationEventArgs : EventArgs
    {
        public RemoteAgentReplicationEventArgs(IRemoteReplicatedSlaveAgent slaveAgent, bool isForced, bool forceFixOrphans, IEnumerable<string> forcedVolumeImageIds)
        {
            Agent = slaveAgent;
            IsForced = isForced;
            ForceFixOrphans = forceFixOrphans;
            ForcedVolumeImageIds = forcedVolumeImageIds;
        }

        public IRemoteReplicatedSlaveAgent Agent { get; private set; }

        public bool IsForced { get; private set; }

        public bool ForceFixOrphans { get; private set; }

        public IEnumerable<string> ForcedVolumeImageIds { get; private set; }
    }
}
