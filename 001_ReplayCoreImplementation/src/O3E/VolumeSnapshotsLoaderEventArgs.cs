/*
 * Event data that carries a volume snapshot along with its agent and volume driver ids, epoch
 * number and snapshot name. The setters are private, so the values can be set only in the
 * constructor.
 */
namespace Replay.Core.Implementation.O3E
{
  using System;

  /// <summary>Provides information about volume snapshot.</summary>
  internal class VolumeSnapshotsLoaderEventArgs : EventArgs
  {
    /// <summary>
    /// No argument is checked; a null snapshot or name is stored as given.
    /// </summary>
    public VolumeSnapshotsLoaderEventArgs(IO3EVolumeSnapshotInternal volumeSnapshot, Guid agentId, Guid volumeDriverId, uint epochNumber, string snapshotName)
    {
      this.VolumeSnapshot = volumeSnapshot;
      this.AgentId = agentId;
      this.VolumeDriverId = volumeDriverId;
      this.EpochNumber = epochNumber;
      this.SnapshotName = snapshotName;
    }

    public IO3EVolumeSnapshotInternal VolumeSnapshot { get; private set; }

    public Guid AgentId { get; private set; }

    public Guid VolumeDriverId { get; private set; }

    public uint EpochNumber { get; private set; }

    public string SnapshotName { get; private set; }
  }
}
