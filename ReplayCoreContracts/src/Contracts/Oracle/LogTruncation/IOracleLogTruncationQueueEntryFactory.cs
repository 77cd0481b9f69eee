
/*
 * Turns a log truncation job request into a queue entry.
 */
namespace Replay.Core.Contracts.Oracle.LogTruncation
{
    public interface IOracleLogTruncationQueueEntryFactory
    {
        IOracleLogTruncationQueueEntry Create(OracleLogTruncationJobRequest request);
    }
}
