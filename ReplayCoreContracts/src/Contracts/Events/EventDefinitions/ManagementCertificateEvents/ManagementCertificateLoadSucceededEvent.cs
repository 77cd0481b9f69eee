using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.ManagementCertificateEvents
{
    public class ManagementCertificateLoadSucceededEvent : EventBase<ManagementCertificateEventDetailsInfo>
    {
    }
}
