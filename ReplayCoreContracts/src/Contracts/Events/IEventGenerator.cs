using System;
using Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Contracts.Events
{
    /// <summary>
    /// Raises events; an event is stored and handed to the alert notifiers.
    /// </summary>
    public interface IEventGenerator
    {
        void GenerateEvent<TEvent, TEventDetailsInfo>(TEventDetailsInfo eventDetailsInfo)
            where TEvent : EventBase<TEventDetailsInfo>, new()
            where TEventDetailsInfo : EventDetailsInfo;

        void GenerateEvent(Type eventType, EventDetailsInfo eventDetailsInfo);
    }
}
