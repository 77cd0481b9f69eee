/*
 * Contract for the registry of replication sessions: it creates plain and O3E direct sessions from
 * their start requests and a replication mode, finds one by Id, tells whether any runs for an
 * agent, completes a session with commit or not, and raises VolumeImageReplicated.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.VolumeImage;
using Replay.Core.Implementation.Replication;
using Replay.Core.Implementation.Replication.VolumeImage;

namespace Replay.Core.Implementation
{
    public interface IVolumeImageReplicationSessionManager : IDisposable
    {
        event EventHandler<VolumeImageReplicatedEventArgs> VolumeImageReplicated;

        IVolumeImageReplicationSession CreateNew(StartVolumeImageReplicationSessionRequest request, ReplicationMode replicationMode);

        IO3EDirectVolumeImageReplicationSession CreateNewO3EDirect(StartO3EDirectVolumeImageReplicationSessionRequest request, ReplicationMode replicationMode);

        IVolumeImageReplicationSessionBase Find(Guid id);

        bool IsRunningForAgent(Guid agentId);

        void CompleteSession(IVolumeImageReplicationSessionBase session, bool commit);
    }
}
