/*
 * Keeps the core's event log: it takes new events, decides whether they raise alerts or toast
 * notifications, and hands them to the UI and to searches over stored records. AddEvent pushes
 * each accepted event into a size-limited in-memory cache and into a staging list. PopLatestEvents
 * drains the staging list, and SelectCachedEventsByDate queries the cache. Stored-event searches
 * turn EventSearchParameters into storage filters, pulling "JobId:" tags out of the user's search
 * text and widening them to child jobs. Events configuration is checked, applied and defaulted
 * through base-class overrides, and applying it resizes the cache and raises
 * EventsConfigurationChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Replay.Common.Contracts.ApplicationId;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Configuring;
using Replay.Localization.Base.Contracts;
using Replay.ServiceHost.Implementation.Services;
using Replay.Core.Implementation.Configuring;
using Replay.Core.Implementation.Reporting;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.Configuration;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Contracts.Events.Configuration.AlertsNotificators.Email;
using Replay.Core.Contracts.Events.DataContracts.Filter;
using System.Diagnostics.CodeAnalysis;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.StatusSummary;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Implementation.Events
{
    /// <summary>
    ///     Service for storing and getting to/from storage notification about agent's job (or core) execution.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It is problem.")]
    public class EventsService: AgentsConfigurableService<EventsConfiguration, AgentAlertSettings>, IEventsServiceInternal, ILatestEventsBuffer
    {
        /// <summary>
        ///     Name of the configuration by which service could be identified. Should be uniquely within implementation.
        ///     Required by <seealso cref="BackupableService" />.
        /// </summary>
        public const string ServiceConfigurationName = "EventsService";

        /// <summary>
        /// Child configuration namespace opened by the constructor, so all events settings are read
        /// and written under it rather than at the root.
        /// </summary>
        public const string AlertsConfigurationNamespaceName = "Events";
        private readonly IEventsStorageService _eventsStorageService;
        private readonly IApplicationIdService _coreIdService;
        private readonly IEventFriendlyNameBuilder _eventFriendlyNameBuilder;
        private readonly ICoreFeaturesProvider _coreFeaturesProvider;
        /// <summary>
        /// Source of the event type definitions; every type lookup by full name in this class goes
        /// through EventTypes, which calls it.
        /// </summary>
        private readonly IEventTypesBuilder _eventTypesBuilder;

        /// <summary>
        ///     The events stage accumulator. Which accumulates new events until the point when they will be given to UI.
        /// </summary>
        private readonly IList<EventBase> _eventsStageAccumulator;

        /// <summary>
        ///     The lock object to sync events stage accumulator access.
        /// </summary>
        private readonly object _eventsStageAccumulatorLock;

        /// <summary>
        ///     The events in memory cache.
        /// </summary>
        private LimitedQueue<EventBase> _cacheEvents;

        /// <summary>
        /// Indicates is this class was already disposed.
        /// </summary>
        private bool _disposed;

        /// <summary>
        ///     Initializes a new instance of the <see cref="EventsService" /> class.
        /// </summary>
        /// <param name="configurationService">The configuration service.</param>
        /// <param name="eventsStorageService">The events storage service.</param>
        /// <param name="coreIdService">The core id service.</param>
        /// <param name="agentsProvider">The agents provider.</param>
        /// <param name="eventFriendlyNameBuilder">The event friendly name builder.</param>
        /// <param name="coreFeaturesProvider">The core features provider.</param>
        /// <param name="eventTypesBuilder">The event types builder.</param>
        public EventsService(IConfigurationService configurationService, IEventsStorageService eventsStorageService,
            IApplicationIdService coreIdService,
            IAgentsProvider agentsProvider, IEventFriendlyNameBuilder eventFriendlyNameBuilder,
            ICoreFeaturesProvider coreFeaturesProvider, IEventTypesBuilder eventTypesBuilder)
            : base(agentsProvider, configurationService.OpenChildNamespace(AlertsConfigurationNamespaceName), ServiceConfigurationName, true)
        {
            // The base receives the "Events" child namespace and ServiceConfigurationName; the
            // cache is not built here but lazily from the configuration.
            _eventsStorageService = eventsStorageService;
            _coreIdService = coreIdService;
            _eventFriendlyNameBuilder = eventFriendlyNameBuilder;
            _coreFeaturesProvider = coreFeaturesProvider;
            _eventTypesBuilder = eventTypesBuilder;
            // Staging list shared by AddEvent (producer) and PopLatestEvents (consumer); both
            // touch it only under the lock below.
            _eventsStageAccumulator = new List<EventBase>();
            _eventsStageAccumulatorLock = new object();
        }

        /// <summary>
        /// Occurs when event is added.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "This is not a UI event")]
        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly", Justification = "This is not a UI event")]
        public event Action<IEvent> EventAdded;

        /// <summary>
        /// Occurs when events configuration is changed.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "This is not a UI event")]
        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly", Justification = "This is not a UI event")]
        public event Action EventsConfigurationChanged;

        /// <summary>
        ///     Returns all event types defined within loaded assemblies.
        /// </summary>
        public IEnumerable<IEventType> EventTypes
        {
            // Each access asks the builder again, so loops that search EventTypes per event or
            // record call it once per iteration.
            get { return _eventTypesBuilder.GetEventTypes(); }
        }

        /// <summary>
        /// Property-injected; AddChildJobIds reads it only when the search names at least one job
        /// id that is not a live background job.
        /// </summary>
        [ExternalDependency]
        public IReportsStorageService ReportsStorageService { get; set; }

        /// <summary>
        /// Property-injected; AddChildJobIds reads it to find child jobs of each searched job id,
        /// so searches without job ids never touch it.
        /// </summary>
        [ExternalDependency]
        public IBackgroundJobsProvider BackgroundJobsProvider { get; set; }

        public bool ServiceJobsNotificationEnabled
        {
            get
            {
                // Every link of the default group chain may be null; any null link, or a disabled
                // setting, yields false instead of throwing.
                AlertingPolicy alertingPolicy = CurrentConfiguration.CoreAlertsSettings.CoreAlertingPolicy;
                return alertingPolicy != null &&
                    alertingPolicy.DefaultNotificationGroup != null &&
                    alertingPolicy.DefaultNotificationGroup.ServiceJobsNotificationSettings != null &&
                    alertingPolicy.DefaultNotificationGroup.ServiceJobsNotificationSettings.Enabled;
            }
        }

        public EventsConfiguration CurrentConfiguration
        {
            get
            {
                // When the base holds no configuration yet, it is read directly and returned
                // without being stored here, but its EventsCacheSize still sizes the cache on
                // first use.
                if ( base.CurrentConfiguration == null )
                {
                    EventsConfiguration config = ReadConfiguration();

                    if ( _cacheEvents == null )
                    {
                        // Creates the cache only once; later size changes go through
                        // ApplyConfiguration, which updates Limit instead.
                        _cacheEvents = new LimitedQueue<EventBase>( config.EventsCacheSize );
                    }

                    return config;
                }

                return base.CurrentConfiguration;
            }
        }

        /// <summary>
        ///     Selects the event type groups in the form of EventTypeGroupInfoCollection.
        /// </summary>
        /// <returns>
        ///     <see cref="EventTypeGroupInfoCollection" />
        /// </returns>
        public EventTypeGroupInfoCollection SelectEventTypeGroups()
        {
            // Builds a tree of groups from each event type's namespace, relative to the namespace
            // of EventDetailsInfo, with the event types placed as leaves under their deepest
            // group.
            var eventTypeGroups = new EventTypeGroupInfoCollection();

            foreach ( IEventType eventType in EventTypes )
            {
                // Non-persistent types are never stored, so they are left out of the selectable
                // groups.
                if ( !eventType.IsPersistent )
                {
                    continue;
                }

                // Types whose namespace contains "Appliance" (any case) are offered only when the
                // core runs as an appliance.
                if ( !_coreFeaturesProvider.IsAppliance &&
                    eventType.EventClassType.Namespace.IndexOf("Appliance", StringComparison.OrdinalIgnoreCase) >= 0 )
                {
                    continue;
                }

                // The three R3 namespace checks hide these feature areas unless the O3E feature is
                // on; each is a separate substring test on the namespace.
                if ( !_coreFeaturesProvider.IsO3EEnabled &&
                    eventType.EventClassType.Namespace.IndexOf("R3.PerformanceCheck", StringComparison.OrdinalIgnoreCase) >= 0 )
                {
                    continue;
                }
                if ( !_coreFeaturesProvider.IsO3EEnabled &&
                    eventType.EventClassType.Namespace.IndexOf("R3.R3Service", StringComparison.OrdinalIgnoreCase) >= 0 )
                {
                    continue;
                }

                if ( !_coreFeaturesProvider.IsO3EEnabled &&
                    eventType.EventClassType.Namespace.IndexOf("R3.Migration", StringComparison.OrdinalIgnoreCase) >= 0 )
                {
                    continue;
                }

                // Example: if EventDetailsInfo lives in "X.Y" and the event in "X.Y.Core.Jobs",
                // removing the prefix and the leading dot leaves "Core.Jobs", giving top group
                // "Core" and subgroup "Jobs". A type in "X.Y" itself leaves "", so its top group
                // name is built from "Group" alone.
                string relativeNamespace = eventType.EventClassType.Namespace
                    .Remove( 0, typeof ( EventDetailsInfo ).Namespace.Length )
                    .TrimStart( '.' );
                List<string> groupNames = relativeNamespace.Split( '.' ).ToList();
                string topLevelGroup = groupNames.First();
                // Group names are looked up as friendly names of the namespace segment plus
                // "Group", and groups are matched by that friendly name, not by the raw segment.
                string groupFriendlyName = _eventFriendlyNameBuilder.BuildEventFriendlyName( topLevelGroup + "Group" );
                groupNames.RemoveAt( 0 );

                // Finds or creates the top-level group; SingleOrDefault holds because a group is
                // only added when no group of that name exists.
                EventTypeGroupInfo eventTypeGroup = eventTypeGroups.SingleOrDefault( x => x.Name == groupFriendlyName );
                if ( eventTypeGroup == null )
                {
                    eventTypeGroup = new EventTypeGroupInfo { Name = groupFriendlyName };
                    eventTypeGroups.Add( eventTypeGroup );
                }

                EventTypeGroupInfo currentEventTypeGroup = eventTypeGroup;

                // Walks the remaining segments downward, creating each missing subgroup, so types
                // sharing a namespace prefix share the same branch.
                foreach ( string groupName in groupNames )
                {
                    string subGroupFriendlyName = _eventFriendlyNameBuilder.BuildEventFriendlyName( groupName + "Group" );
                    EventTypeGroupInfo subEventTypeGroup =
                        currentEventTypeGroup.ChildEventGroups.SingleOrDefault( x => x.Name == subGroupFriendlyName );
                    if ( subEventTypeGroup == null )
                    {
                        subEventTypeGroup = new EventTypeGroupInfo { Name = subGroupFriendlyName };
                        currentEventTypeGroup.ChildEventGroups.Add( subEventTypeGroup );
                    }

                    currentEventTypeGroup = subEventTypeGroup;
                }

                // Group keeps the full namespace while Name and TypeName come from the event kind;
                // IsPersistent is always true here because non-persistent types were skipped
                // above.
                var eventTypeInfo = new EventTypeInfo
                {
                    Group = eventType.EventClassType.Namespace,
                    Name = eventType.EventKind.EventFriendlyName,
                    TypeName = eventType.EventKind.EventFullName,
                    Level = eventType.EventLevel,
                    IsPersistent = true,
                    Scope = eventType.EventScope,
                    Description = eventType.Description,
                    IsEnabledByDefault = eventType.IsEnabledByDefault,
                };
                
                currentEventTypeGroup.EventTypes.Add( eventTypeInfo );
            }

            return eventTypeGroups;
        }

        /// <summary>
        /// Selects the event detail.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns></returns>
        public EventDetail SelectEventDetail( Guid id )
        {
            // Loads the stored record and pairs it with its event type definition to fill level,
            // scope and description, which the record itself does not carry.
            EventRecord record = _eventsStorageService.SelectById( id );

            // Single throws when the stored type name matches no known event type or more than
            // one, so a record of a type no longer defined cannot be shown in detail.
            IEventType falseIEventType = EventTypes.Single( t => t.EventKind.EventFullName == record.EventTypeName );

            // Level comes from the type definition, not from the stored record, while dismissal,
            // repeat count and alert flags come from the record.
            var eventDetail = new EventDetail
            {
                Details = record.EventDetailsInfo,
                Dismissed = record.IsDismissed,
                Id = record.Id,
                Level = falseIEventType.EventLevel,
                Message = record.Message,
                RepeatCount = record.RepetitionCount,
                UtcTimestamp = record.UtcTimestamp,
                IsAlert = record.IsAlert,
                IsToastNotificationEnabled = record.IsToastNotificationEnabled,
                IsPersistent = falseIEventType.IsPersistent,
                Type = new EventTypeInfo
                {
                    TypeName = falseIEventType.EventClassType.FullName,
                    Name = falseIEventType.EventClassType.Name.EndsWith( "Event", StringComparison.Ordinal ) ?
                        falseIEventType.EventClassType.Name.Remove( falseIEventType.EventClassType.Name.IndexOf( "Event", StringComparison.Ordinal ) ) : falseIEventType.EventClassType.Name,
                    Group = falseIEventType.EventClassType.Namespace,
                    Level = falseIEventType.EventLevel,
                    Scope = falseIEventType.EventScope,
                    Description = falseIEventType.Description,
                    IsPersistent = falseIEventType.IsPersistent
                }
            };

            return eventDetail;
        }

        /// <summary>
        /// Selects the cached events by date and count.
        /// </summary>
        /// <param name="fromDate">From date.</param>
        /// <param name="recordCount">The record count.</param>
        /// <returns><see cref="EventSummariesCollection"/></returns>
        public EventSummariesCollection SelectCachedEventsByDate( DateTime fromDate, uint recordCount )
        {
            // Reads only the in-memory cache: events strictly later than fromDate, oldest first,
            // at most recordCount of them. SelectCachedRange reads _cacheEvents directly, so this
            // relies on the cache having been created by CurrentConfiguration or
            // ApplyConfiguration.
            var eventsCorrespondingToTimestamp =
                SelectCachedRange( x => x.Timestamp > fromDate, 0, recordCount );

            return EventsToSummaries( eventsCorrespondingToTimestamp );
        }

        /// <summary>
        /// Pops the latest events.
        /// </summary>
        /// <returns><see cref="EventSummariesCollection"/></returns>
        public EventSummariesCollection PopLatestEvents()
        {
            // Conversion and clearing happen under one lock, so an event added concurrently is
            // either in this result or left for the next call, never lost or returned twice.
            lock (_eventsStageAccumulatorLock)
            {
                if ( !_eventsStageAccumulator.Any() )
                {
                    // An empty staging list yields a fresh empty collection rather than null.
                    return new EventSummariesCollection();
                }

                EventSummariesCollection result = EventsToSummaries( _eventsStageAccumulator );
                _eventsStageAccumulator.Clear();
                return result;
            }
        }

        /// <summary>
        /// Dismisses the agent alerts.
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        public void DismissAgentAlerts( Guid agentId )
        {
            // Finds this agent's stored alert events through the normal search path and marks each
            // dismissed one by one; job-id parsing does not apply since no search text is given.
            EventSearchParameters searchParameters = new EventSearchParameters
            {
                AgentIds = new GuidCollection { agentId },
                IsAlert = true
            };
            foreach ( var item in GetEvents( searchParameters ) )
            {
                _eventsStorageService.SetDismissedFlag( item.Id, true );
            }
        }

        /// <summary>
        /// Dismisses the core alerts.
        /// </summary>
        public void DismissCoreAlerts()
        {
            // Same as DismissAgentAlerts but filtered by this core's id, so only the core's own
            // alerts are dismissed.
            EventSearchParameters searchParameters = new EventSearchParameters
            {
                CoreIds = new GuidCollection { _coreIdService.CoreId },
                IsAlert = true
            };
            foreach ( var item in GetEvents( searchParameters ) )
            {
                _eventsStorageService.SetDismissedFlag( item.Id, true );
            }
        }

        /// <summary>
        /// Adds the event.
        /// </summary>
        /// <param name="eventObject">The event object.</param>
        public void AddEvent( IEvent eventObject )
        {
            // Only EventBase instances are handled; any other IEvent is dropped silently, with no
            // caching, staging or EventAdded notification.
            var persistentEventObject = eventObject as EventBase;

            if ( persistentEventObject == null)
            {
                return;
            }

            // Alert and toast flags are decided once, at add time, from the configuration current
            // at that moment; later configuration changes do not alter events already added.
            persistentEventObject.IsAlert = IsAlertEnabled( eventObject );
            persistentEventObject.IsToastNotificationEnabled = IsToastNotificationEnabled( eventObject );

           // The cache is null before configuration is first read or applied and again after
           // Dispose; in those states events skip the cache but are still staged and announced.
           if ( _cacheEvents != null )
            {
                _cacheEvents.Enqueue( persistentEventObject );
            }

            lock ( _eventsStageAccumulatorLock )
            {
                _eventsStageAccumulator.Add( persistentEventObject );
            }

            // Subscribers are notified after the lock is released, with the original IEvent
            // reference.
            if ( EventAdded != null )
            {
                EventAdded( eventObject );
            }
        }

        /// <summary>
        /// Dismisses the event.
        /// </summary>
        /// <param name="eventId">The identifier.</param>
        public void DismissEvent( Guid eventId )
        {
            // Marks a single stored event dismissed by id; the in-memory cache and staging list
            // are not touched.
            _eventsStorageService.SetDismissedFlag( eventId, true );
        }

        /// <summary>
        ///     Gets agents events.
        /// </summary>
        /// <param name="searchParameters">Search parameters.</param>
        public EventSummariesCollection GetEvents( EventSearchParameters searchParameters )
        {
            // Search text is parsed by ToFilterParameters, so a malformed "JobId:" tag raises here
            // as an ArgumentException or a FormatException.
            return RecordsToSummaries( _eventsStorageService.GetEvents( ToFilterParameters( searchParameters ) ) );
        }

        /// <summary>
        ///     Gets agents events by page.
        /// </summary>
        /// <param name="eventsPerPage">Events per page.</param>
        /// <param name="page">Desired page of events.</param>
        /// <param name="searchParameters">Search parameters.</param>
        /// <returns></returns>
        public EventSummariesCollection GetEventsByPage( uint eventsPerPage, uint page,
            EventSearchParameters searchParameters )
        {
            // Pages are 1-based; page 0 is rejected before any storage call.
            if ( page < 1 )
            {
                throw new ArgumentOutOfRangeException( "page",
                    page, EventsLocalization.PageOutOfRangeExceptionMessage );
            }

            // Example: eventsPerPage 20 and page 3 give skip (3 - 1) * 20 = 40 and take 20, so
            // records 41 to 60 of the filtered set are returned.
            IEnumerable<EventRecord> records = _eventsStorageService.GetEventsByPage(
                ToFilterParameters( searchParameters ),
                ( (int)page - 1 ) * (int)eventsPerPage,
                (int)eventsPerPage );

            return RecordsToSummaries( records );
        }

        /// <summary>
        ///     Get total amount of events for specified filter.
        /// </summary>
        /// <param name="searchParameters">Search parameters.</param>
        /// <returns>Total amount of events matching provided filter.</returns>
        public int GetEventsCount( EventSearchParameters searchParameters )
        {
            // Uses the same filter conversion as GetEvents, so counts and pages agree for the same
            // parameters.
            return (int)_eventsStorageService.GetEventsCount( ToFilterParameters( searchParameters ) );
        }

        protected override IConfigurator<AgentAlertSettings> SelectConfigurator( IAgentConfigurationController agentConfigurationController )
        {
            // Agent-level alert settings live in each agent's AlertSettings configurator;
            // IsAlertEnabled reads them back per agent through AgentsProvider.
            return agentConfigurationController.AlertSettings;
        }

        protected override void CheckConfigurationIsValid( EventsConfiguration config )
        {
            // Base checks run first; then group names are checked before e-mail addresses, so a
            // configuration with both problems reports the group name error.
            base.CheckConfigurationIsValid( config );

            if ( !IsValidGroups( config ) )
            {
                throw new InvalidConfigurationException( EventsLocalization.GroupNameInUse );
            }

            // validate email addresses

            IEnumerable<string> invalidEmails = GetInvalidEmails( config );

            if ( invalidEmails.Any() )
            {
                throw new InvalidConfigurationException(
                    SafeFormatter.Format( EventsLocalization.Culture, EventsLocalization.WrongEmailAddressMessage,
                        string.Join( ", ", invalidEmails ) ) );

            }
        }

        protected override void OnInvalidConfigurationWrite( EventsConfiguration config, InvalidConfigurationException exception )
        {
            // After the base handling, the exception is rethrown so the caller writing the
            // configuration sees the rejection.
            base.OnInvalidConfigurationWrite( config, exception );

            throw exception;
        }

        protected override void ApplyConfiguration(  EventsConfiguration oldConfiguration, EventsConfiguration newConfiguration )
        {
            // A null new configuration is treated as defaults, so the cache still gets a size.
            EventsConfiguration effectiveConfig = newConfiguration ?? new EventsConfiguration();

            if ( _cacheEvents != null )
            {
                // Resizing the existing queue keeps its cached events, so a configuration change
                // does not clear the cache.
                _cacheEvents.Limit = effectiveConfig.EventsCacheSize;
            }
            else
            {
                _cacheEvents = new LimitedQueue<EventBase>( effectiveConfig.EventsCacheSize  );
            }

            // Listeners are told only after the cache has been resized.
            OnConfigurationChanged();
        }

        protected override EventsConfiguration CreateDefaultConfiguration()
        {
            EventsConfiguration config = base.CreateDefaultConfiguration();

            // Every event type flagged as enabled by default is put into the default notification
            // group. Type.ToString returns the full type name for ordinary types, which is the
            // form IsAlertEnabled and IsToastNotificationEnabled compare against.
            foreach ( IEventType eventType in EventTypes.Where( t => t.IsEnabledByDefault ) )
            {
                config.CoreAlertsSettings.CoreAlertingPolicy.DefaultNotificationGroup.EnabledEvents.Add( new EventItem { Event = eventType.EventClassType.ToString() } );
            }

            return config;
        }

        protected override void Dispose( bool disposing )
        {
            // The flag makes repeated Dispose calls do nothing; nulling the cache also makes
            // AddEvent skip caching afterwards.
            if ( !_disposed )
            {
                if ( _cacheEvents != null )
                {
                    _cacheEvents.Dispose();
                    _cacheEvents = null;
                }

                base.Dispose( disposing );

                _disposed = true;
            }
        }

        /// <summary>
        /// Converts Events.EventSearchParameters to Data.EventsData.FilterParameters
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns>Data.EventsData.FilterParameters</returns>
        private FilterParameters ToFilterParameters( EventSearchParameters searchParameters )
        {
            // SummarySubstring is first set to the raw search text and then replaced by the text
            // left after job-id tags are removed.
            var filterParameters = new FilterParameters
            {
                CoreIds = searchParameters.CoreIds,
                AgentIds = searchParameters.AgentIds,
                EventLevels = searchParameters.EventLevels,
                StartTime = searchParameters.StartTime,
                EndTime = searchParameters.EndTime,
                SummarySubstring = searchParameters.UserSearchRequest,
                IsAlert = searchParameters.IsAlert
            };

            // Splits the search text into free text and job ids; the ids are then widened with
            // their direct child jobs so events logged by child jobs match too.
            Tuple<string, GuidCollection> parseResult = ParseJobIds( searchParameters.UserSearchRequest );

            filterParameters.SummarySubstring = parseResult.Item1;
            filterParameters.JobIds = AddChildJobIds( parseResult.Item2 );

            return filterParameters;
        }

        /// <summary>
        /// Parse user input for events search
        /// </summary>
        /// <param name="input"></param>
        /// <returns>Remaining search string and list with obtained job ids</returns>
        /// <exception cref="System.ArgumentException">JobId tag in the middle of the search string.</exception>
        public static Tuple<string, GuidCollection> ParseJobIds( string input )
        {
            var jobIds = new GuidCollection();

            // Null or empty input is returned unchanged with an empty id list, so no child-job
            // lookup follows.
            if ( string.IsNullOrEmpty( input ) )
            {
                return new Tuple<string, GuidCollection>( input, jobIds );
            }

            input = input.Trim();

            string output = input;

            // Each pattern is tried on the trimmed input. The bracketed pattern needs "[", which
            // the single-id pattern cannot match past, so normally at most one applies; if both
            // match, SingleOrDefault throws. Regex.Split keeps the captured group, so parts are
            // [text before, ids, text after].
            string[] stringParts = JobIdsRegexCases
                .Where( regex => regex.IsMatch( input ) )
                .Select( regex => regex.Split( input ) )
                .SingleOrDefault();

            if ( stringParts != null )
            {
                // Example: "disk JobId: [a, b]" splits to ["disk ", "a, b", ""] and passes; "x
                // JobId: a y" has text on both sides and throws; two tags of one pattern give five
                // parts and also throw.
                if ( stringParts.Length > 2 &&
                    !(String.IsNullOrEmpty(stringParts[0]) || String.IsNullOrEmpty(stringParts[2])) ||
                    stringParts.Length > 3 )
                {
                    throw new ArgumentException( SafeFormatter.Format( EventsLocalization.Culture,
                        EventsLocalization.JobIdTagIsNotAllowedInTheMiddleOfTheSearchString, "input" ) );
                }
                // The captured ids are split on both commas and spaces, so "a, b" yields "a", "",
                // "b", and the empty pieces are skipped.
                string[] jobIdStrings = stringParts[1].Split( ", ".ToCharArray() );

                foreach ( string s in jobIdStrings )
                {
                    if ( string.IsNullOrEmpty( s ) )
                    {
                        continue;
                    }

                    // Guid.Parse throws FormatException for any token that is not a GUID, so a bad
                    // id fails the whole search.
                    jobIds.Add( Guid.Parse( s ) );
                }

                // Free text is whichever side of the tag holds text: the part before it if
                // non-empty, otherwise the part after, otherwise empty.
                output = String.IsNullOrEmpty(stringParts[0]) ?
                    ( stringParts.Length > 2 ? stringParts[2] : string.Empty ) :
                    stringParts[0];
            }

            return new Tuple<string, GuidCollection>( output.Trim(), jobIds );
        }

        private GuidCollection AddChildJobIds( GuidCollection parentJobs )
        {
            var result = new GuidCollection();

            // Parent ids come first, followed by the direct children of each; grandchildren are
            // not added.
            result.AddRange( parentJobs );

            foreach ( Guid jobId in parentJobs )
            {
                // Live jobs are checked first; SingleOrDefault throws if two running jobs share
                // the id.
                BackgroundJobInfo jobInfo =
                    BackgroundJobsProvider.AllJobsInfo.SingleOrDefault(
                        x => x.Id == jobId );

                if ( jobInfo != null &&
                     jobInfo.ChildJobsInfo != null )
                {
                    result.AddRange( jobInfo.ChildJobsInfo.Select( x => x.Id ) );
                }
                else
                {
                    // Falls back to stored job reports for ids that are not live or have no child
                    // list; ids found nowhere still stay in the result as plain parents.
                    JobInfoRecord jobInfoRecord = ReportsStorageService.SelectById( jobId );
                    if ( jobInfoRecord != null )
                    {
                        BackgroundJobInfoCollection jobs = jobInfoRecord.ToBackgroundJobInfo().ChildJobsInfo;
                        if ( jobs != null )
                        {
                            result.AddRange( jobInfoRecord.ToBackgroundJobInfo().ChildJobsInfo.Select( x => x.Id ) );
                        }
                    }
                }
            }

            return result;
        }

        private void OnConfigurationChanged()
        {
            // Raised from ApplyConfiguration after the cache is resized.
            if ( EventsConfigurationChanged != null )
            {
                EventsConfigurationChanged.Invoke();
            }
        }

        /// <summary>
        /// Converts records to summaries
        /// </summary>
        /// <param name="records"></param>
        /// <returns>Event summary collection</returns>
        private EventSummariesCollection RecordsToSummaries( IEnumerable<EventRecord> records )
        {
            var result = new EventSummariesCollection();

            // A null record sequence from storage becomes an empty collection.
            if ( records == null )
            {
                return result;
            }

            foreach ( EventRecord record in records )
            {
                var summary = new EventSummary
                {
                    Id = record.Id,
                    Level = record.EventLevel,
                    IsPersistent = true,
                    Message = record.Message,
                    RepeatCount = record.RepetitionCount,
                    UtcTimestamp = record.UtcTimestamp,
                    EventDetailsInfoType = record.EventTypeName,
                    IsAlert = record.IsAlert,
                    EventDetailsInfo = record.EventDetailsInfo
                };

                // A stored Information level is replaced by the type definition's level when the
                // type is still known; other stored levels are kept as they are.
                if ( summary.Level == EventLevel.Information )
                {
                    IEventType falseIEventType = EventTypes.SingleOrDefault( t => t.EventKind.EventFullName == record.EventTypeName );
                    summary.Level = falseIEventType != null ? falseIEventType.EventLevel : EventLevel.Information;
                }

                result.Add( summary );
            }

            return result;
        }

        /// <summary>
        /// Converts events to summaries
        /// </summary>
        /// <param name="events"></param>
        /// <returns>Event summary collection</returns>
        private EventSummariesCollection EventsToSummaries( IEnumerable<IEvent> events )
        {
            var result = new EventSummariesCollection();

            if ( events == null )
            {
                return result;
            }

            foreach ( IEvent item in events )
            {
                // The event type is looked up by the event class's full name; an unknown type
                // gives level Information and IsPersistent false instead of an error.
                IEventType intemType = EventTypes.SingleOrDefault( t => t.EventKind.EventFullName == item.EventType.EventClassType.FullName );
                var summary = new EventSummary
                {
                    Id = item.Id,
                    Level = intemType != null ? intemType.EventLevel : EventLevel.Information,
                    IsPersistent = intemType != null && intemType.IsPersistent,
                    Message = item.Message,
                    RepeatCount = item.RepetitionCount,
                    UtcTimestamp = item.Timestamp,
                    EventDetailsInfoType = item.EventType.EventClassType.FullName,
                    IsAlert = item.IsAlert,
                    IsToastNotificationEnabled = item.IsToastNotificationEnabled,
                    EventDetailsInfo = item.DetailsInfo
                };

                result.Add( summary );
            }

            return result;
        }

        private bool IsAlertEnabled( IEvent eventObject )
        {
            // A group alerts for this event when its alert notification settings exist and are
            // enabled and the event's full type name is in its enabled list.
            var isGroupEnabled = new Func<AlertNotificationGroup, bool>( group =>
                    group.AlertNotificationSettings != null && group.AlertNotificationSettings.Enabled
                    && group.EnabledEvents.Any( e => e.Event == eventObject.EventType.EventClassType.FullName ) );

            // The core policy counts when either its default group or any additional group passes
            // the group test.
            var isPolicyEnabled = new Func<AlertingPolicy, bool>( policy =>
                    isGroupEnabled( policy.DefaultNotificationGroup ) || policy.AdditionalNotificationGroups.Any( isGroupEnabled ) );

            // Agent policies are a plain group collection with no default group, so any passing
            // group is enough.
            var isPolicyEnabledForAgent = new Func<AlertNotificationGroupsCollection, bool>( policy =>
                    policy.Any( isGroupEnabled ) );

            // The core policy is checked first, so a core-enabled alert returns true without
            // looking at agents.
            if ( isPolicyEnabled( CurrentConfiguration.CoreAlertsSettings.CoreAlertingPolicy ) )
            {
                return true;
            }

            // Only agent-scoped events that name at least one agent fall through to agent
            // policies; agents unknown to AgentsProvider are skipped, and the first agent whose
            // policy passes decides true.
            if ( eventObject.EventType.EventScope.HasFlag( EventScope.Agent )
                 && eventObject.DetailsInfo.AgentIds != null
                 && eventObject.DetailsInfo.AgentIds.Any() )
            {
                foreach ( Guid agentId in eventObject.DetailsInfo.AgentIds )
                {
                    if ( AgentsProvider.AllKnownAgents.ContainsKey( agentId ) )
                    {
                        AgentAlertSettings agentAlertSettings = AgentsProvider.AllKnownAgents[agentId].Configuration.AlertSettings.Get();

                        if ( agentAlertSettings.AgentAlertingPolicy != null && isPolicyEnabledForAgent( agentAlertSettings.AgentAlertingPolicy ) )
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private bool IsToastNotificationEnabled( IEvent eventObject )
        {
            // Same decision as IsAlertEnabled, but a group counts only when its toast notification
            // settings exist and are enabled.
            var isGroupEnabled = new Func<AlertNotificationGroup, bool>( group =>
                    group.ToastNotificationSettings != null && group.ToastNotificationSettings.Enabled
                    && group.EnabledEvents.Any( e => e.Event == eventObject.EventType.EventClassType.FullName ) );

            var isPolicyEnabled = new Func<AlertingPolicy, bool>( policy =>
                    isGroupEnabled( policy.DefaultNotificationGroup ) || policy.AdditionalNotificationGroups.Any( isGroupEnabled ) );

            var isPolicyEnabledForAgent = new Func<AlertNotificationGroupsCollection, bool>( policy =>
                    policy.Any( isGroupEnabled ) );

            // Core policy first; if no core group enables toasts for this event type, agent
            // policies are consulted below.
            if ( isPolicyEnabled( CurrentConfiguration.CoreAlertsSettings.CoreAlertingPolicy ) )
            {
                return true;
            }

            // As in IsAlertEnabled: only agent-scoped events with agent ids, only agents
            // AgentsProvider knows, and any agent with a passing group returns true.
            if ( eventObject.EventType.EventScope.HasFlag( EventScope.Agent )
                 && eventObject.DetailsInfo.AgentIds != null
                 && eventObject.DetailsInfo.AgentIds.Any() )
            {
                foreach ( Guid agentId in eventObject.DetailsInfo.AgentIds )
                {
                    if ( AgentsProvider.AllKnownAgents.ContainsKey( agentId ) )
                    {
                        AgentAlertSettings agentAlertSettings = AgentsProvider.AllKnownAgents[agentId].Configuration.AlertSettings.Get();

                        if ( agentAlertSettings.AgentAlertingPolicy != null && isPolicyEnabledForAgent( agentAlertSettings.AgentAlertingPolicy ) )
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Selects the cached range.
        /// </summary>
        /// <param name="predicate">The predicate.</param>
        /// <param name="skipCount">The skip count.</param>
        /// <param name="max">The max count.</param>
        /// <returns></returns>
        private IEnumerable<EventBase> SelectCachedRange( Func<EventBase, bool> predicate, uint skipCount, uint max )
        {
            // Filters, sorts by Timestamp ascending, then skips and takes; ToList returns a
            // snapshot so callers do not enumerate the live queue. The uint to int casts mean a
            // count above int.MaxValue becomes negative.
            return _cacheEvents.Where( predicate ).OrderBy( er => er.Timestamp )
                .Skip( (int)skipCount ).Take( (int)max ).ToList();
        }

        /// <summary>
        /// Only additional groups are checked: none may be named "(Default)" in any letter case,
        /// and no two may share a name. A configuration without CoreAlertsSettings is accepted.
        /// </summary>
        private static bool IsValidGroups( EventsConfiguration config )
        {
            AlertNotificationGroupsCollection groups = null;
            if ( config.CoreAlertsSettings != null )
            {
                groups = config.CoreAlertsSettings.CoreAlertingPolicy.AdditionalNotificationGroups;
                if ( groups != null )
                {
                    IEnumerable<string> groupNames = groups.Select( notificationGroup => notificationGroup.Name );
                    bool hasDefaultGroupName = groupNames.Any(
                        groupName => string.Equals( groupName, "(Default)", StringComparison.OrdinalIgnoreCase ) );
                    // Distinct uses default string equality, so names differing only in case count
                    // as distinct here, unlike the "(Default)" check above.
                    bool hasDuplicatedGroupNames = groupNames.Count() != groupNames.Distinct().Count();

                    if ( hasDefaultGroupName || hasDuplicatedGroupNames )
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private static IEnumerable<string> GetInvalidEmails( EventsConfiguration config )
        {
            // Additional groups plus the default group; Union removes a group appearing in both,
            // so its addresses are checked once.
            IEnumerable<AlertNotificationGroup> alertNotificationGroups =
                config.CoreAlertsSettings.CoreAlertingPolicy.AdditionalNotificationGroups.Union(
                    new[] { config.CoreAlertsSettings.CoreAlertingPolicy.DefaultNotificationGroup } );

            // Groups without e-mail settings are skipped; the To, CC and BCC lists are merged, and
            // each address failing IsValidEmail is collected, with ToList fixing the result before
            // the caller checks it.
            return alertNotificationGroups.Select( x => x.EmailNotificationSettings )
                .Where( x => x != null ).Select( x => x.To.Union( x.CC ).Union( x.BCC ) )
                .SelectMany( x => x.Where( y => !UriSyntaxVerificationHelper.IsValidEmail( y.Address ) ) )
                .Select( z => z.Address ).ToList();
        }

        /// <summary>
        /// Two accepted tag forms, tried by ParseJobIds: "JobId: [id, id]" with a bracketed list of
        /// word characters, hyphens, commas and spaces, and "JobId: id" with one token of word
        /// characters and hyphens. Both ignore case, and each has exactly one capturing group,
        /// which is what puts the ids in the middle slot of Regex.Split.
        /// </summary>
        private static readonly Regex[] JobIdsRegexCases =
        {
            new Regex( @"JobId\s*:\s*\[([\w\-,\s]+)\]", RegexOptions.IgnoreCase | RegexOptions.Compiled ),
            new Regex( @"JobId\s*:\s*([\w\-]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled ),
        };
    }
}
