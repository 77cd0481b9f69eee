/*
 * Contract of the configurable queue for Oracle integrity-check requests. Enqueueing a request
 * returns its entry, which can later be found again by its entry id or by its recovery point id,
 * and QueueContents exposes the entries the queue holds.
 */
using System;
using System.Collections.Generic;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Contracts.Oracle.IntegrityCheck
{
    public interface IOracleIntegrityCheckQueueService : IConfigurableService<OracleIntegrityCheckQueueServiceConfiguration>
    {
        ICollection<IOracleIntegrityCheckQueueEntry> QueueContents { get; }

        IOracleIntegrityCheckQueueEntry EnqueueOracleIntegrityCheck(OracleIntegrityCheckJobRequest oracleIntegrityCheckJobRequest);

        IOracleIntegrityCheckQueueEntry FindEntry(Guid entryId);

        IOracleIntegrityCheckQueueEntry FindEntryByRecoveryPoint(string recoveryPointId);
    }
}
