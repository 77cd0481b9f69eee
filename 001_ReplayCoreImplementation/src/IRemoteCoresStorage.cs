using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation
{
    public interface IRemoteCoresStorage : IRemoteCoresProvider, IDisposable
    {
        /// <summary>
        /// The master cores whose pairing request waits for an answer (a snapshot).
        /// </summary>
        IReadOnlyDictionary<Guid, IRemoteMasterCore> PendingPairingMasterCores { get; }

        void AddMasterCore(IRemoteMasterCore core);

        void AddSlaveCore(IRemoteSlaveCore core);

        void RemoveMasterCore(Guid coreId);

        void RemoveSlaveCore(Guid coreId);

        /// <summary>
        /// Removes and disposes every core.
        /// </summary>
        void Clear();


    }
}
