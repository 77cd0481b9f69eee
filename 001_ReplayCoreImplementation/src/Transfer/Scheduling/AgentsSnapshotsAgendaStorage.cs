/*
 * Tracks, per agent, two sets of snapshot times in memory: the planned next snapshot time for each
 * protection group, and the time of the latest recovery point for each volume. Callers set and
 * delete next times. Last times are filled only by the handler for the recovery-point provider's
 * RecoveryPointAddedToStorage event, which the constructor subscribes to and Dispose unsubscribes
 * from. Both sets share the nested SnapshotStorage type, whose AddOrUpdate keeps the later of the
 * stored and new time for a key. Agent-wide queries reduce the per-key times to one value, and a
 * missing agent or key gives null.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.Transfer.Scheduling
{
    /// <summary>
    /// One instance serves both as the writable agenda storage and as the read-only provider, so
    /// readers see the writes and recovery-point updates straight away.
    /// </summary>
    public sealed class AgentsSnapshotsAgendaStorage :
        IAgentsSnapshotsAgendaStorage, IAgentsSnapshotsAgendaProvider, IDisposable
    {
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        /// <summary>
        /// Outer key is the agent id and inner key is the protection group id; written through
        /// AddOrUpdateNextSnapshotTime and DeleteNextSnapshotTime.
        /// </summary>
        private readonly SnapshotStorage<Guid> _nextSnapshotStorage = new();
        /// <summary>
        /// Outer key is the agent id and inner key is the volume's GuidName; written only by
        /// OnRecoveryPointAddedToStorage.
        /// </summary>
        private readonly SnapshotStorage<string> _lastSnapshotStorage = new();

        public AgentsSnapshotsAgendaStorage(IRecoveryPointsProvider recoveryPointsProvider)
        {
            recoveryPointsProvider.RecoveryPointAddedToStorage += OnRecoveryPointAddedToStorage;
            _recoveryPointsProvider = recoveryPointsProvider;
        }


        /// <summary>
        /// Returns the earliest planned time across the agent's protection groups, for example
        /// 10:00 when the groups hold 10:00 and 12:00. It returns null when the agent is unknown or
        /// every group has been deleted.
        /// </summary>
        public DateTime? NextSnapshotTime(Guid agentId)
        {
            if (_nextSnapshotStorage.TryGetValue(agentId, out ConcurrentDictionary<Guid, DateTime>? snaps) &&
                snaps.Any())
            {
                return snaps.Values.Min();
            }

            return default;
        }

        /// <summary>
        /// Returns the newest recovery point time across the agent's volumes, or null when no
        /// recovery point has been recorded for the agent.
        /// </summary>
        public DateTime? LastSnapshotTime(Guid agentId)
        {
            if (_lastSnapshotStorage.TryGetValue(agentId, out ConcurrentDictionary<string, DateTime>? snaps) &&
                snaps.Any())
            {
                return snaps.Values.Max();
            }

            return default;
        }

        public DateTime? NextSnapshotTime(Guid agentId, Guid protectionGroupId)
            => _nextSnapshotStorage.SnapshotTime(agentId, protectionGroupId);
        public DateTime? LastSnapshotTime(Guid agentId, string volumeGuidName)
            => _lastSnapshotStorage.SnapshotTime(agentId, volumeGuidName);


        /// <summary>
        /// Because the stored value keeps the later time, passing an earlier time for an existing
        /// group leaves the old value in place; DeleteNextSnapshotTime must be called first to make
        /// it earlier.
        /// </summary>
        public void AddOrUpdateNextSnapshotTime(Guid agentId, Guid protectionGroupId, DateTime time)
            => _nextSnapshotStorage.AddOrUpdate(agentId, protectionGroupId, time);

        /// <summary>
        /// Only the group entry is removed. The agent's inner dictionary stays even when it becomes
        /// empty, which is why the agent-wide queries check Any before taking Min.
        /// </summary>
        public void DeleteNextSnapshotTime(Guid agentId, Guid protectionGroupId)
        {
            if (_nextSnapshotStorage.TryGetValue(agentId, out ConcurrentDictionary<Guid, DateTime>? snaps))
            {
                snaps.TryRemove(protectionGroupId, out var _);
            }
        }

        public void Dispose()
        {
            _recoveryPointsProvider.RecoveryPointAddedToStorage -= OnRecoveryPointAddedToStorage;
        }

        /// <summary>
        /// Each volume image in the new recovery point stamps its volume with the point's UTC
        /// creation time. Older recovery points that arrive late cannot move a volume's time
        /// backwards.
        /// </summary>
        private void OnRecoveryPointAddedToStorage(object? sender, RecoveryPointEventArgs args)
        {
            foreach (var volumeImage in args.RecoveryPoint.VolumeImages)
            {
                _lastSnapshotStorage.AddOrUpdate(
                    args.RecoveryPoint.AgentId,
                    volumeImage.VolumeName.GuidName,
                    args.RecoveryPoint.UtcCreateTimestamp);
            }
        }

        /// <summary>
        /// The update delegate changes the existing inner dictionary in place and returns that same
        /// instance.
        /// </summary>
        private class SnapshotStorage<T> : ConcurrentDictionary<Guid, ConcurrentDictionary<T, DateTime>>
        {
            public DateTime? SnapshotTime(Guid agentId, T id)
            {
                if (TryGetValue(agentId, out ConcurrentDictionary<T, DateTime>? snaps) &&
                    snaps.TryGetValue(id, out DateTime lastSnapshotTime))
                {
                    return lastSnapshotTime;
                }

                return default;
            }

            public void AddOrUpdate(Guid agentId, T id, DateTime time)
            {
                AddOrUpdate(
                    agentId,
                    CreateAddToDictionaryFunc(id, time),
                    CreateUpdateDictionaryFunc(id, time, Max));
            }

            /// <summary>
            /// On the first write for an agent, this builds the inner dictionary already holding
            /// the one entry.
            /// </summary>
            private static Func<Guid, ConcurrentDictionary<T, DateTime>> CreateAddToDictionaryFunc(T id, DateTime snapTime)
            {
                return _ =>
                {
                    var dictionary = new ConcurrentDictionary<T, DateTime>();
                    dictionary.TryAdd(id, snapTime);
                    return dictionary;
                };
            }

            /// <summary>
            /// For an existing id, dateChooser receives the stored time first and the new time
            /// second; for a new id, snapTime is added as given.
            /// </summary>
            private static Func<Guid, ConcurrentDictionary<T, DateTime>, ConcurrentDictionary<T, DateTime>> CreateUpdateDictionaryFunc(T id, DateTime snapTime, Func<DateTime, DateTime, DateTime> dateChooser)
            {
                return (_, protectionGroupSnaps) =>
                {
                    protectionGroupSnaps.AddOrUpdate(
                        id,
                        snapTime,
                        (__, lastSnapshotTime) => dateChooser.Invoke(lastSnapshotTime, snapTime));
                    return protectionGroupSnaps;
                };
            }

            private static DateTime Max(DateTime left, DateTime right) => left > right ? left : right;
        }
    }
}
