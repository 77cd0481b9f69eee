/*
 * The SNMP notificator; it adds no members to IAlertsNotificator.
 */
namespace Replay.Core.Contracts.Events.Notificators
{
    public interface ISnmpNotificator : IAlertsNotificator
    {
    }
}
