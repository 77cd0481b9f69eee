/*
 * Information-level event for a deleted backup repository; its payload is the DvmRepository
 * RepositoryEventDetailsInfo.
 */
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.DvmRepository;

namespace Replay.Core.Contracts.Events.EventDefinitions.BackupRepository
{
    [Event(EventLevel.Information)]
    public class BackupRepositoryDeletedEvent : EventBase<RepositoryEventDetailsInfo>
    {
    }
}
