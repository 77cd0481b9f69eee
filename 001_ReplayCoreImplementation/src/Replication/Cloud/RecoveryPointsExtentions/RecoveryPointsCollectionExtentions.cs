/*
 * Picks the earliest- or latest-created recovery point from a sequence by scanning it once and
 * comparing UtcCreateTimestamp values.
 */
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.Replication.Cloud.RecoveryPointsExtentions
{
    static class RecoveryPointsCollectionExtentions
    {
        public static IRecoveryPoint FirstCreatedOrDefault(this IEnumerable<IRecoveryPoint> recoveryPoints)
        {
            // An empty sequence gives null here, the loop then does nothing, and null is returned.
            // The sequence is enumerated twice.
            IRecoveryPoint min = recoveryPoints.FirstOrDefault();
            foreach (IRecoveryPoint recoveryPoint in recoveryPoints)
            {
                // Strict less-than keeps the first of several points sharing the earliest
                // timestamp.
                if (recoveryPoint.UtcCreateTimestamp < min.UtcCreateTimestamp)
                    min = recoveryPoint;
            }
            return min;
        }
        public static IRecoveryPoint LastCreatedOrDefault(this IEnumerable<IRecoveryPoint> recoveryPoints)
        {
            IRecoveryPoint max = recoveryPoints.FirstOrDefault();
            foreach (IRecoveryPoint recoveryPoint in recoveryPoints)
            {
                // Strict greater-than keeps the first point among ties for the latest timestamp.
                if (recoveryPoint.UtcCreateTimestamp > max.UtcCreateTimestamp)
                    max = recoveryPoint;
            }
            return max;
        }
    }
}
