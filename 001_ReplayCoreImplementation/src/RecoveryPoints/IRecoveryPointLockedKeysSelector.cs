/*
 * Returns the locked keys information for one recovery point.
 */
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.RecoveryPoints
{
    public interface IRecoveryPointLockedKeysSelector
    {
        LockedKeysInfo SelectRecoveryPointLockedKeys(IRecoveryPoint recoveryPoint);
    }
}
