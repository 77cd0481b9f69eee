
/*
 * Turns an Oracle integrity-check job request into a queue entry.
 */
namespace Replay.Core.Contracts.Oracle.IntegrityCheck
{
    public interface IOracleIntegrityCheckQueueEntryFactory
    {
        IOracleIntegrityCheckQueueEntry Create(OracleIntegrityCheckJobRequest request);
    }
}
