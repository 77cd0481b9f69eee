namespace Replay.Core.Contracts.Mounts
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Threading.Tasks;
    using Replay.Common.Contracts.Mounts;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.ReplayEngine;

    /// <summary>
    /// A volume image mounted on another machine through the Core's replay engine.
    /// </summary>
    public interface IRemoteMountItem
    {
        Guid Id { get; set; }

        MountType MountType { get; set; }

        string MountedVolumeGuidName { get; set; }

        string MountedVolumeDisplayName { get; set; }

        string RemoteMachineIpAddress { get; set; }

        AgentInfo AgentInfo { get; set; }

        IVolumeImage VolumeImage { get; set; }

        IRecoveryPoint RecoveryPoint { get; set; }

        Collection<IReplayEngineConnection> Connections { get; }

        IEnumerable<Guid> ConnectionIds { get; }

        RemoteMountInfo MountInfo { get; }

        /// <summary>
        /// Closes the connections of the mount; the tasks end when they are closed.
        /// </summary>
        IEnumerable<Task> Disconnect();
    }
}
