namespace Replay.Core.Contracts.Events
{
    /// <summary>
    /// The event id written to the Windows event log and sent as the syslog message id.
    /// </summary>
    public enum WindowsEventLogId
    {
        DefaultEventId = 1000,
        InformationEventId = 1001,
        WarningEventId = 1002,
        ErrorEventId = 1003,
        CriticalEventId = 1004
    }
}
