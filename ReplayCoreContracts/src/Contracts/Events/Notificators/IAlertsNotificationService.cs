namespace Replay.Core.Contracts.Events.Notificators
{
    /// <summary>
    /// Stores each raised event and hands the alerts to the notificators (e-mail, SNMP, syslog,
    /// Windows event log).
    /// </summary>
    public interface IAlertsNotificationService
    {
        /// <summary>
        /// Re-reads the alerting configuration of the core and the agents and passes it to the notificators.
        /// </summary>
        void RefreshSettings();
    }
}
