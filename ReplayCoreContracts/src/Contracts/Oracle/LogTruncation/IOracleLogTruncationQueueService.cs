/*
 * Contract of the configurable queue for Oracle log truncation. Requests are enqueued as entries,
 * which can be found by entry id or agent id, and CancelAll is offered for the whole queue.
 */
using System;
using System.Collections.Generic;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Contracts.Oracle.LogTruncation
{
    public interface IOracleLogTruncationQueueService : IConfigurableService<OracleLogTruncationQueueServiceConfiguration>
    {
        ICollection<IOracleLogTruncationQueueEntry> QueueContents { get; }

        IOracleLogTruncationQueueEntry EnqueueOracleLogTruncation(OracleLogTruncationJobRequest oracleLogTruncationJobRequest);

        IOracleLogTruncationQueueEntry FindEntry(Guid entryId);

        /// <summary>
        /// Takes the agent id as a string, although entries expose AgentId as a Guid.
        /// </summary>
        IOracleLogTruncationQueueEntry FindEntryByAgentId(string agentId);

        void CancelAll();
    }
}
