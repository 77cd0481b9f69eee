/*
 * A warning-level core restore event about an existing recovery point, with archive details.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Archive
{
    [Event(EventLevel.Warning)]
    public class CoreRestoreRecoveryPointExistsEvent : EventBase<ArchiveEventDetailsInfo>
    {
    }
}
