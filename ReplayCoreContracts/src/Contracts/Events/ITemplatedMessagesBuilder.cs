/*
 * Checks a message template and fills it in from one event.
 */
namespace Replay.Core.Contracts.Events
{
    public interface ITemplatedMessagesBuilder
    {
        bool IsTemplateValid(string messageTemplate);

        string BuildEventMessage(IEvent eventObject, string messageTemplate);
    }
}
