/*
 * Combines the public events service with backup and configuration support for
 * EventsConfiguration. Subscribers can receive an IEvent through EventAdded and be told of
 * configuration changes through EventsConfigurationChanged. AddEvent takes an event object to add.
 */
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.Configuration;
using Replay.ServiceHost.Contracts.Services;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.Events
{
	public interface IEventsServiceInternal :
		IEventsService,
		IBackupableService,
		IConfigurableService<EventsConfiguration>
	{
		/// <summary>
		/// Both events use plain Action delegates rather than EventHandler signatures, which is why
		/// the naming and handler-shape analysis rules are suppressed.
		/// </summary>
		[SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "This is not a UI event")]
		[SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly", Justification = "This is not a UI event")]
		event Action<IEvent> EventAdded;

		[SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "This is not a UI event")]
		[SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly", Justification = "This is not a UI event")]
		event Action EventsConfigurationChanged;

		void AddEvent(IEvent eventObject);
	}
}
