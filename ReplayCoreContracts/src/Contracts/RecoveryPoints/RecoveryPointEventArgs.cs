/*
 * Carries the recovery point an event is about; only the constructor sets it, storing the value as
 * given, even null.
 */
namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;

    public class RecoveryPointEventArgs : EventArgs
    {
        public RecoveryPointEventArgs(IRecoveryPoint recoveryPoint)
        {
            RecoveryPoint = recoveryPoint;
        }

        public IRecoveryPoint RecoveryPoint { get; private set; }
    }
}
