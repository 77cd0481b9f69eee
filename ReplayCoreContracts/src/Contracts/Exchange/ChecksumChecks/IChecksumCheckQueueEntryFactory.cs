/*
 * Creates one checksum check queue entry from a request.
 */
namespace Replay.Core.Contracts.Exchange.ChecksumChecks
{
    public interface IChecksumCheckQueueEntryFactory
    {
        IChecksumCheckQueueEntry Create(ChecksumCheckJobRequest request);
    }
}
