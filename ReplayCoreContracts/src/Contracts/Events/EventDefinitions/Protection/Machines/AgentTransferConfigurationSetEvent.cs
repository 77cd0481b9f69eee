namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines
{
    /// <summary>
    /// The transfer configuration of a machine was set.
    /// </summary>
    [Event(EventLevel.Information)]
    public class AgentTransferConfigurationSetEvent : EventBase<ProtectionEventDetailsInfo>
    {
    }
}
