/*
 * Describes one queued Oracle integrity check for an agent's recovery point. It exposes the
 * check's job, settable status and last error, plus a Completed event, and offers operations to
 * start, cancel or replace its request.
 */
using System;

namespace Replay.Core.Contracts.Oracle.IntegrityCheck
{
    public interface IOracleIntegrityCheckQueueEntry
    {
        event EventHandler Completed;

        Guid AgentId { get; }

        string RecoveryPointId { get; }

        IOracleIntegrityCheckJob OracleIntegrityCheckJob { get; }

        Guid Id { get; }

        OracleIntegrityCheckQueueEntryStatus Status { get; set; }

        Exception LastError { get; }

        void Cancel();

        void StartOracleIntegrityCheck();

        void UpdateRequest(OracleIntegrityCheckJobRequest newRequest);
    }
}
