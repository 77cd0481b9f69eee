using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Snmp
{
    /// <summary>
    /// Answers SNMP requests about the core and sends SNMP traps for alerts.
    /// </summary>
    public interface ISnmpService
    {
        SnmpConfiguration ReadConfiguration();

        void WriteConfiguration(SnmpConfiguration configuration);

        void SendAlertTrap(int specific, string message, EventLevel level);
    }
}
