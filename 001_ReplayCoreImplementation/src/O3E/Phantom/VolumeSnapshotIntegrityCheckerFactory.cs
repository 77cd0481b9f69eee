/*
 * Builds snapshot checkers from the given parameters, a new instance per call: Create returns the
 * linkage and checksum checker, CreateReadChecker a VolumeSnapshotReadChecker.
 */
using Replay.Core.Contracts.O3E.Phantom;

namespace Replay.Core.Implementation.O3E.Phantom
{
   /// <summary>
   /// Volume snapshot integrity checker factory.
   /// </summary>
   public class VolumeSnapshotIntegrityCheckerFactory : IVolumeSnapshotIntegrityCheckerFactory
   {
      public IVolumeSnapshotIntegrityChecker Create(SnapshotIntegrityCheckerParameters parameters)
      {
         // The checker stores the parameters and reads them only when its checks run.
         return new VolumeSnapshotIntegrityChecker(parameters);
      }

      public IVolumeSnapshotIntegrityChecker CreateReadChecker(SnapshotIntegrityCheckerParameters parameters)
      {
         return new VolumeSnapshotReadChecker(parameters);
      }
   }
}
