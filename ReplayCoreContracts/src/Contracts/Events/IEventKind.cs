/*
 * Gives an event's full and friendly names and tests whether it belongs to a given hierarchy.
 */
namespace Replay.Core.Contracts.Events
{
    public interface IEventKind
    {
        string EventFullName { get; }

        string EventFriendlyName { get; }

        bool IsPartOfHierarchy(string eventHierarchy);
    }
}
