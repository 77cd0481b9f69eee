using System;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Scheduling;

namespace Replay.Core.Contracts.Limitation
{
    /// <summary>
    /// The limitations of the edition of the product in use, and their changes.
    /// </summary>
    public interface IVersionLimitationManager
    {
        event EventHandler<VersionLimitations> VersionLimitationsChanged;

        VersionLimitations VersionLimitation { get; }

        /// <summary>
        /// The event generator that the limited services report their limits through.
        /// </summary>
        IEventGenerator EventGenerator { get; }

        /// <summary>
        /// The transfer schedule that a new protection group gets when none is given.
        /// </summary>
        Replay.Core.Contracts.Transfer.TransferSchedule.TransferScheduleConfiguration DefaultTransferSchedule { get; }
    }
}
