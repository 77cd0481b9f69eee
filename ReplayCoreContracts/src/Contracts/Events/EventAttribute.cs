/*
 * An attribute placed at most once on an event class and not inherited by subclasses. It gives the
 * event's level, scope, default enablement, persistence and an optional parent event type.
 */
using System;

namespace Replay.Core.Contracts.Events
{
    /// <summary>
    /// Marks an event class with its level, scope and defaults.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public sealed class EventAttribute : Attribute
    {
        public EventAttribute()
            : this(EventLevel.Information)
        {
        }

        public EventAttribute(EventLevel level)
        {
            // Without arguments the level is Information. The scope starts as Local, and the event
            // is enabled by default and persistent.
            Level = level;
            Scope = EventScope.Local;
            EnabledByDefault = true;
            IsPersistent = true;
        }

        public EventLevel Level { get; set; }

        public EventScope Scope { get; set; }

        public bool EnabledByDefault { get; set; }

        public bool IsPersistent { get; set; }

        public Type ParentEventType { get; set; }
    }
}
