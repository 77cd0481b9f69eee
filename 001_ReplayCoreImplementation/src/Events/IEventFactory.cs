/*
 * Builds an IEvent from an event type, its details and a captured StackTrace.
 */
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;
using System.Diagnostics;

namespace Replay.Core.Implementation.Events
{
	public interface IEventFactory
	{
		IEvent Create(IEventType eventType, EventDetailsInfo details, StackTrace stackTrace);
	}
}
