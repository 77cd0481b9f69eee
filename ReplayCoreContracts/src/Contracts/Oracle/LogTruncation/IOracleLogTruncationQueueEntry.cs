/*
 * Contract of one queued Oracle log truncation for an agent. It can be started, cancelled or given
 * a newer request, and it exposes its status, its last error and a Completed event.
 */
using System;

namespace Replay.Core.Contracts.Oracle.LogTruncation
{
    public interface IOracleLogTruncationQueueEntry
    {
        event EventHandler Completed;

        Guid AgentId { get; }

        IOracleLogTruncationJob OracleLogTruncationJob { get; }

        Guid Id { get; }

        OracleLogTruncationQueueEntryStatus Status { get; set; }

        Exception LastError { get; }

        void Cancel();

        void StartOracleLogTruncation();

        void UpdateRequest(OracleLogTruncationJobRequest newRequest);
    }
}
