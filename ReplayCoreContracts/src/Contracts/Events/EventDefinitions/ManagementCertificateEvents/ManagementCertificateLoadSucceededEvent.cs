/*
 * Information-level event for a loaded management certificate, carrying certificate and
 * subscription details.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.ManagementCertificateEvents
{
    [Event(EventLevel.Information)]
    public class ManagementCertificateLoadSucceededEvent : EventBase<ManagementCertificateEventDetailsInfo>
    {
    }
}
