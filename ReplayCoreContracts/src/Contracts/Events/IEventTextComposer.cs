using System.Collections.Generic;

namespace Replay.Core.Contracts.Events
{
    /// <summary>
    /// Fills a text template with the values of an event or of an object.
    /// </summary>
    public interface IEventTextComposer
    {
        string ComposeText(string messageTemplate, IEvent eventObject);

        string ComposeText(string messageTemplate, object instance);

        string ComposeText(string messageTemplate, IDictionary<string, object> objects);

        bool TryComposeText(string messageTemplate, IDictionary<string, object> objects, out string message);

        bool IsTemplateValid(string messageTemplate);
    }
}
