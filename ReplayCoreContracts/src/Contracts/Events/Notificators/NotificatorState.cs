/*
 * The lifecycle states a notificator exposes through its State property.
 */
namespace Replay.Core.Contracts.Events.Notificators
{
    public enum NotificatorState
    {
        Stopped = 0,
        Starting = 1,
        Started = 2,
        Stopping = 3,
        Disposed = 4
    }
}
