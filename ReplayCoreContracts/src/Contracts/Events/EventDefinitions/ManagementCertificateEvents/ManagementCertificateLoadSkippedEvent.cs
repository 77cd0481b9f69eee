/*
 * Warning-level event for a management certificate that was not loaded, with its SkipReason.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.ManagementCertificateEvents
{
    [Event(EventLevel.Warning)]
    public class ManagementCertificateLoadSkippedEvent : EventBase<ManagementCertificateEventDetailsInfo>
    {
    }
}
