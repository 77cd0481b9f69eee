/*
 * One queued mountability check of a recovery point. It has no Completed event; the factory gives
 * each entry its queue service instead.
 */
using System;

namespace Replay.Core.Contracts.Exchange.MountabilityChecks
{
    public interface IMountabilityCheckQueueEntry
    {
        string RecoveryPointId { get; }

        IMountabilityCheckJob MountabilityCheckJob { get; }

        Guid Id { get; }

        MountabilityCheckQueueEntryStatus Status { get; set; }

        Exception LastError { get; }

        void Cancel();

        void StartMountabilityCheck();
    }
}
