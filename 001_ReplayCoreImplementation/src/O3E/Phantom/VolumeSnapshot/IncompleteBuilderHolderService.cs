using System;
using System.Collections.Concurrent;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E.Phantom.VolumeSnapshot
{
    /// <summary>
    /// Holds, per volume, the snapshot builder of a transfer that broke off, until the next transfer of the volume
    /// takes it to go on writing into the same snapshot. A builder put in for a volume that already has one replaces
    /// it; the replaced builder is disposed.
    /// </summary>
    public class IncompleteBuilderHolderService : IIncompleteBuilderHolderService
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly ConcurrentDictionary<Guid, Tuple<IImplementationDependentVolumeSnapshotBuilderBase, DateTime>> _builders =
            new ConcurrentDictionary<Guid, Tuple<IImplementationDependentVolumeSnapshotBuilderBase, DateTime>>();

        public void Add(Guid volumeId, IImplementationDependentVolumeSnapshotBuilderBase builder)
        {
            if (builder == null)
            {
                throw new ArgumentNullException(nameof(builder));
            }

            var held = Tuple.Create(builder, DateTime.UtcNow);
            _builders.AddOrUpdate(volumeId, held, (id, previous) =>
            {
                if (!ReferenceEquals(previous.Item1, builder))
                {
                    _logger.Warn("An incomplete builder of volume '{0}' is replaced by a newer one", id);
                    previous.Item1.Dispose();
                }

                return held;
            });
        }

        public Tuple<IImplementationDependentVolumeSnapshotBuilderBase, DateTime> Remove(Guid volumeId)
        {
            Tuple<IImplementationDependentVolumeSnapshotBuilderBase, DateTime> held;
            if (_builders.TryRemove(volumeId, out held))
            {
                return held;
            }

            _logger.Debug("No incomplete builder is held for volume '{0}'", volumeId);
            return Tuple.Create<IImplementationDependentVolumeSnapshotBuilderBase, DateTime>(null, DateTime.MinValue);
        }
    }
}
