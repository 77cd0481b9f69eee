using System;

namespace Replay.Core.Contracts.Events
{
    /// <summary>
    /// What the core knows about one event class: its text template, level, scope and place in the hierarchy.
    /// </summary>
    public interface IEventType
    {
        string EventMessageTemplate { get; }

        IEventKind EventKind { get; }

        EventLevel EventLevel { get; }

        Type EventClassType { get; }

        Type EventDetailsInfoType { get; }

        EventScope EventScope { get; }

        string Description { get; }

        bool IsEnabledByDefault { get; }

        bool IsPersistent { get; }

        IEventType ParentEventType { get; }
    }
}
