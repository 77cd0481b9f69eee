using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Implementation
{
    public interface IRemoteCoresProvider
    {
        /// <summary>
        /// Raised after a master or slave core has been added to the storage.
        /// </summary>
        event EventHandler<RemoteCoreEventArgs> CoreAddedToReplication;

        /// <summary>
        /// Every known master core by id, whatever its pairing state (a snapshot).
        /// </summary>
        IReadOnlyDictionary<Guid, IRemoteMasterCore> AllMasterCores { get; }

        /// <summary>
        /// The master cores that are paired and not removed, pending, ignored or denied (a snapshot).
        /// </summary>
        IReadOnlyDictionary<Guid, IRemoteMasterCore> WorkingMasterCores { get; }

        /// <summary>
        /// Every known slave core by id (a snapshot).
        /// </summary>
        IReadOnlyDictionary<Guid, IRemoteSlaveCore> AllSlaveCores { get; }

    }
}
