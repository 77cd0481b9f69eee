/*
 * Describes an event kind by its dot-separated full name, derives a display name from the last
 * segment and tests whether the name falls under a given hierarchy prefix.
 */
using System.Linq;
using Replay.Core.Contracts.Events;

namespace Replay.Core.Implementation.Events {
    public class EventKind : IEventKind {
        private readonly IEventFriendlyNameBuilder _eventFriendlyNameBuilder;

        public EventKind(string eventFullName, IEventFriendlyNameBuilder eventFriendlyNameBuilder) {
            EventFullName = eventFullName;
            _eventFriendlyNameBuilder = eventFriendlyNameBuilder;
        }

        public string EventFullName { get; private set; }

        public string EventFriendlyName {
            get {
                // For "A.B.Started" the raw name is "Started"; a name that is empty or has only
                // dots makes Last throw.
                var eventRawName = EventFullName.Split(new[] { '.' }, System.StringSplitOptions.RemoveEmptyEntries).Last();
                return _eventFriendlyNameBuilder.BuildEventFriendlyName(eventRawName);
            }
        }

        public bool IsPartOfHierarchy(string eventHierarchy) {
            // A case-insensitive prefix test on raw characters: "Replay.Core.Jobs" is part of
            // "replay.core", and "Replay.CoreX" also counts as part of "Replay.Core".
            return EventFullName.Length >= eventHierarchy.Length &&
                   EventFullName.IndexOf(eventHierarchy, System.StringComparison.OrdinalIgnoreCase) == 0;
        }
    }
}
