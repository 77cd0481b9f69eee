/*
 * Creates a mountability queue entry that is tied to the queue service that owns it.
 */
namespace Replay.Core.Contracts.Exchange.MountabilityChecks
{
    public interface IMountabilityCheckQueueEntryFactory
    {
        IMountabilityCheckQueueEntry Create(MountabilityCheckJobRequest mountabilityCheckJobRequest, IMountabilityCheckQueueService mountabilityQueueService);
    }
}
