using System;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Contracts.Exchange
{
    /// <summary>
    /// The Exchange databases of a recovery point were checked for mountability, or a new recovery point asks for it.
    /// </summary>
    public class RecoveryPointMountCheckedEventArgs : EventArgs
    {
        public RecoveryPointMountCheckedEventArgs(IRecoveryPoint recoveryPoint, bool isForced, bool isRetried)
        {
            RecoveryPoint = recoveryPoint;
            IsForced = isForced;
            IsRetried = isRetried;
        }

        public IRecoveryPoint RecoveryPoint { get; private set; }

        /// <summary>
        /// Whether a person asked for the check.
        /// </summary>
        public bool IsForced { get; private set; }

        /// <summary>
        /// Whether the check ran again after an earlier start of its job.
        /// </summary>
        public bool IsRetried { get; private set; }
    }
}
