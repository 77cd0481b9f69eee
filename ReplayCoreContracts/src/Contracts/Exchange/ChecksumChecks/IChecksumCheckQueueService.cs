using System;
using System.Collections.Generic;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Contracts.Exchange.ChecksumChecks
{
    /// <summary>
    /// The queue of checksum checks of Exchange databases in recovery points; one machine is checked at a time.
    /// </summary>
    public interface IChecksumCheckQueueService : IConfigurableService<ChecksumCheckQueueServiceConfiguration>
    {
        ICollection<IChecksumCheckQueueEntry> QueueContents { get; }

        IChecksumCheckQueueEntry EnqueueChecksumCheck(ChecksumCheckJobRequest checksumCheckJobRequest);

        IChecksumCheckQueueEntry FindEntry(Guid entryId);

        IChecksumCheckQueueEntry FindEntryByRecoveryPoint(string recoveryPointId);
    }
}
