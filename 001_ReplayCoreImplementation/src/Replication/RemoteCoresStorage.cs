/*
 * Keeps this core's remote master and slave cores in two concurrent dictionaries keyed by core Id,
 * and hands out filtered copies of them. Adding stores or replaces the entry and then raises
 * CoreAddedToReplication on the calling thread; removing only drops the entry. Clear, which
 * Dispose calls once, removes every entry and disposes each core it removed. The three master
 * views differ only in their filter: all masters, those working by State, or those pending by
 * WasRequested and RequestState.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Pairing;

namespace Replay.Core.Implementation.Replication
{
    /// <summary>
    /// Holds the remote master and slave cores of this core by id. The collections handed out are
    /// snapshots, so callers may enumerate them while cores are added or removed.
    /// </summary>
    public class RemoteCoresStorage : IRemoteCoresStorage
    {
        /// <summary>
        /// Keyed by each core's own Id; writing an Id that is already present overwrites the entry,
        /// so there is at most one master core per Id.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, IRemoteMasterCore> _masterCores = new ConcurrentDictionary<Guid, IRemoteMasterCore>();
        private readonly ConcurrentDictionary<Guid, IRemoteSlaveCore> _slaveCores = new ConcurrentDictionary<Guid, IRemoteSlaveCore>();
        private bool _disposed;

        /// <summary>
        /// Raised for masters and slaves alike, after the entry is stored, including when an
        /// existing entry was overwritten.
        /// </summary>
        public event EventHandler<RemoteCoreEventArgs> CoreAddedToReplication;

        public IReadOnlyDictionary<Guid, IRemoteMasterCore> AllMasterCores
        {
            get { return _masterCores.ToDictionary(kv => kv.Key, kv => kv.Value); }
        }

        public IReadOnlyDictionary<Guid, IRemoteMasterCore> WorkingMasterCores
        {
            // A master counts as working unless IsWorking finds its State in the excluded list.
            get { return _masterCores.Where(kv => IsWorking(kv.Value)).ToDictionary(kv => kv.Key, kv => kv.Value); }
        }

        public IReadOnlyDictionary<Guid, IRemoteMasterCore> PendingPairingMasterCores
        {
            get
            {
                // Filters on RequestState, not State, and only for masters whose WasRequested is
                // true.
                return _masterCores
                    .Where(kv => kv.Value.WasRequested && kv.Value.RequestState == ReplicationPairingState.PairingPending)
                    .ToDictionary(kv => kv.Key, kv => kv.Value);
            }
        }

        public IReadOnlyDictionary<Guid, IRemoteSlaveCore> AllSlaveCores
        {
            get { return _slaveCores.ToDictionary(kv => kv.Key, kv => kv.Value); }
        }

        public virtual void AddMasterCore(IRemoteMasterCore core)
        {
            if (core == null)
            {
                throw new ArgumentNullException(nameof(core));
            }

            // The store comes before the event, so a handler that reads AllMasterCores already
            // sees this core.
            _masterCores[core.Id] = core;
            OnCoreAddedToReplication(core);
        }

        public virtual void AddSlaveCore(IRemoteSlaveCore core)
        {
            if (core == null)
            {
                throw new ArgumentNullException(nameof(core));
            }

            _slaveCores[core.Id] = core;
            OnCoreAddedToReplication(core);
        }

        public void RemoveMasterCore(Guid coreId)
        {
            IRemoteMasterCore removed;
            // An unknown Id is ignored; the removed core is neither disposed nor announced.
            _masterCores.TryRemove(coreId, out removed);
        }

        public void RemoveSlaveCore(Guid coreId)
        {
            IRemoteSlaveCore removed;
            _slaveCores.TryRemove(coreId, out removed);
        }

        public void Clear()
        {
            // The keys are copied first so the loop does not enumerate the live dictionary;
            // TryRemove succeeds for only one caller per entry, so a core removed concurrently is
            // skipped and each core is disposed once here.
            foreach (var coreId in _masterCores.Keys.ToArray())
            {
                IRemoteMasterCore core;
                if (_masterCores.TryRemove(coreId, out core))
                {
                    core.Dispose();
                }
            }

            foreach (var coreId in _slaveCores.Keys.ToArray())
            {
                IRemoteSlaveCore core;
                if (_slaveCores.TryRemove(coreId, out core))
                {
                    core.Dispose();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Clear runs only on the first Dispose(true); later calls and a call with disposing
            // false do nothing.
            if (disposing && !_disposed)
            {
                Clear();
                _disposed = true;
            }
        }

        protected virtual void OnCoreAddedToReplication(IRemoteCore core)
        {
            // The handler is copied to a local so a subscriber leaving between the null check and
            // the call can't leave a null delegate.
            var handler = CoreAddedToReplication;
            if (handler != null)
            {
                handler(this, new RemoteCoreEventArgs(core));
            }
        }

        private static bool IsWorking(IRemoteMasterCore core)
        {
            // Seven states mean not working; every other State value makes the core count as
            // working.
            switch (core.State)
            {
                case ReplicationPairingState.PairingPending:
                case ReplicationPairingState.Ignored:
                case ReplicationPairingState.Rejected:
                case ReplicationPairingState.ReplicationDenied:
                case ReplicationPairingState.RemovedFromReplication:
                case ReplicationPairingState.Deleted:
                case ReplicationPairingState.DeletedPermanently:
                    return false;
                default:
                    return true;
            }
        }
    }
}
