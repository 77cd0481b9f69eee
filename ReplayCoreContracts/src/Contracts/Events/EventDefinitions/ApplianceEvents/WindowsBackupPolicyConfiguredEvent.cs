/*
 * An information-level event raised when a Windows backup policy is configured, with policy
 * details.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.ApplianceEvents
{
    [Event(EventLevel.Information)]
    public class WindowsBackupPolicyConfiguredEvent : EventBase<WindowsBackupPolicyDetailsInfo>
    {
    }
}
