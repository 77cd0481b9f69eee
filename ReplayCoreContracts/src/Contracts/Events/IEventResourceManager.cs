/*
 * Looks up the message template and the description text for an event class.
 */
using System;

namespace Replay.Core.Contracts.Events
{
    public interface IEventResourceManager
    {
        string GetEventMessageTemplate(Type eventType);

        string GetEventTypeDescription(Type eventType);
    }
}
