/*
 * Both methods take the same parameters. One returns the checker that validates checksums through
 * the processing pipeline, and the other returns a checker that only reads every allocated range.
 */
namespace Replay.Core.Implementation.O3E
{
  using Replay.Core.Contracts.O3E;

  /// <summary>
  /// Creates volume snapshot integrity checkers.
  /// </summary>
  public class VolumeSnapshotIntegrityCheckerFactory : IVolumeSnapshotIntegrityCheckerFactory
  {
    public IVolumeSnapshotIntegrityChecker Create(SnapshotIntegrityCheckerParameters parameters)
    {
      return new VolumeSnapshotIntegrityChecker(parameters);
    }

    public IVolumeSnapshotIntegrityChecker CreateReadChecker(SnapshotIntegrityCheckerParameters parameters)
    {
      return new VolumeSnapshotReadChecker(parameters);
    }
  }
}
