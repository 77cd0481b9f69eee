/*
 * Maps one event description string to the text built from it.
 */
namespace Replay.Core.Contracts.Events
{
    public interface IEventDescriptionBuilder
    {
        string BuildEventDescription(string eventDescription);
    }
}
