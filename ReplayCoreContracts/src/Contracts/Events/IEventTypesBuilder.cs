/*
 * Produces the known event types as a sequence of IEventType.
 */
using System.Collections.Generic;

namespace Replay.Core.Contracts.Events
{
    public interface IEventTypesBuilder
    {
        IEnumerable<IEventType> GetEventTypes();
    }
}
