/*
 * Maps a runtime Type to a contract IEventType, reached through the Contract namespace alias.
 */
using Contract = Replay.Core.Contracts.Events;
using System;

namespace Replay.Core.Implementation.Events
{
    public interface IEventTypeFactory
    {
        Contract.IEventType Create(Type eventClassType);
    }
}
