/*
 * Maps an event name to the friendly name built from it.
 */
namespace Replay.Core.Contracts.Events
{
    public interface IEventFriendlyNameBuilder
    {
        string BuildEventFriendlyName(string eventName);
    }
}
