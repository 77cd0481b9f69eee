using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.BackupRepository
{
    [Event(EventLevel.Information)]
    public class BackupRepositoryUnmountEvent : EventBase<RepositoryEventDetailsInfo>
    {
    }
}
