using System;
using System.Collections.Generic;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Contracts.Exchange.MountabilityChecks
{
    /// <summary>
    /// The queue of mountability checks of Exchange databases in recovery points.
    /// </summary>
    public interface IMountabilityCheckQueueService : IConfigurableService<MountabilityCheckQueueServiceConfiguration>
    {
        ICollection<IMountabilityCheckQueueEntry> QueueContents { get; }

        IMountabilityCheckQueueEntry EnqueueMountabilityCheck(MountabilityCheckJobRequest mountabilityCheckJobRequest);

        /// <summary>
        /// Called by an entry when its check has ended.
        /// </summary>
        void MountabilityQueueEntryCompleted(IMountabilityCheckQueueEntry completedEntry);

        IMountabilityCheckQueueEntry FindEntry(Guid entryId);

        IMountabilityCheckQueueEntry FindEntryByRecoveryPoint(string recoveryPointId);
    }
}
