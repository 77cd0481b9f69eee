/*
 * Produces the list of event type descriptors by scanning the assembly that declares IEventType
 * for concrete IEvent implementations and passing each to the injected factory. GetEventTypes
 * builds the list through LazyInitializer under _eventTypesLock. A culture change reported by the
 * localization service clears the stored list and calls GetEventTypes again.
 */
namespace Replay.Core.Implementation.Events
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Threading;

    using Replay.Core.Contracts.Events;

    using Replay.Localization.Base.Contracts;
    using Replay.Logging;

    public class EventTypesBuilder : IEventTypesBuilder
    {
        private readonly IEventTypeFactory _eventTypeFactory;
        private readonly ILocalizationService _localizationService;
        private List<IEventType> _eventTypes;
        /// <summary>
        /// Passed by reference to LazyInitializer and also locked in OnCurrentCultureChanged, so
        /// clearing and building the list never overlap.
        /// </summary>
        private object _eventTypesLock = new object();

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public EventTypesBuilder(IEventTypeFactory eventTypeFactory, ILocalizationService localizationService)
        {
            _eventTypeFactory = eventTypeFactory;

            _localizationService = localizationService;
            _localizationService.CurrentCultureChanged += OnCurrentCultureChanged;
        }

        public IEnumerable<IEventType> GetEventTypes()
        {
            bool dummy = false;

            // Lazyload the list for better performance, so that we don't pay the cost until we actually interrogate the events.
            // We don't use Lazy<T> here so we have full control on when & how cached list is loaded / published,
            // plus avoid Lazy<T>'s thread-safety overhead on subsequent invokations when the value has already been initialized.
            return LazyInitializer.EnsureInitialized(
                ref _eventTypes,
                ref dummy,
                ref _eventTypesLock,
                GenerateEventTypesList);
        }

        private void OnCurrentCultureChanged(object sender, LocalizationEventArgs localizationEventArgs)
        {
            lock (_eventTypesLock)
            {
                _eventTypes = null;
            }

            GetEventTypes();
        }

        private List<IEventType> GenerateEventTypesList()
        {
            // Only the assembly that declares IEventType is scanned; event classes elsewhere are
            // never found.
            var assemblyTypes = typeof(IEventType).Assembly.GetTypes();

            var eventTypesFromNamespaces =
                assemblyTypes.Where(x => x.GetInterfaces().Any(y => y == typeof(IEvent)) && !x.IsAbstract);

            // Drops types without a namespace and those whose namespace ends in "TapeBackupEvents"
            // or "Migration", ignoring case; "X.Events.Migration" is dropped while
            // "X.MigrationEvents" is kept.
            eventTypesFromNamespaces = eventTypesFromNamespaces.Where(
                        x =>
                            !string.IsNullOrEmpty(x.Namespace) &&
                            !x.Namespace.EndsWith("TapeBackupEvents", StringComparison.OrdinalIgnoreCase) && !x.Namespace.EndsWith("Migration", StringComparison.OrdinalIgnoreCase));

            var eventTypes = new List<IEventType>();

            foreach (var eventType in eventTypesFromNamespaces)
            {
                try
                {
                    eventTypes.Add(CreateEventTypeFromNetType(eventType));
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(
                        ex, "Creation of Event type '{0}' which is implementing {1} failed", eventType, typeof(IEventType).Name);
                    // Rethrowing means one failing type aborts the whole list; the log names that
                    // type first.
                    throw;
                }
            }

            return eventTypes;
        }

        private IEventType CreateEventTypeFromNetType(Type eventClassType)
        {
            return _eventTypeFactory.Create(eventClassType);
        }
    }
}
