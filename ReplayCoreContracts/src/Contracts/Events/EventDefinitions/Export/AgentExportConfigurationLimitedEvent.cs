namespace Replay.Core.Contracts.Events.EventDefinitions.Export
{
    /// <summary>
    /// The virtual standby of an agent was paused because of the licence limits.
    /// </summary>
    [Event(EventLevel.Warning)]
    public class AgentExportConfigurationLimitedEvent : EventBase<ExportEventDetailsInfo>
    {
        public AgentExportConfigurationLimitedEvent()
        {
        }

        public AgentExportConfigurationLimitedEvent(ExportEventDetailsInfo details)
        {
            DetailsInfo = details;
        }
    }
}
