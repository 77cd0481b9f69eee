/*
 * Creates an IRemoteReplicatedSlaveAgent for a given slave core from that agent's
 * RemoteCoreAgentInfoStatus, the type the agent later gets through UpdatePairingStateAndInfo.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Replication;

namespace Replay.Core.Implementation
{
    public interface IRemoteReplicatedSlaveAgentFactory
    {
        IRemoteReplicatedSlaveAgent Create(IRemoteSlaveCore slaveCore, RemoteCoreAgentInfoStatus status);

    }
}
