/*
 * Subscribes to the events service at initialization. Each added event is first handed to storage,
 * unless its type is marked non-persistent, and then, if it is an alert, to every notificator in
 * turn. Settings flow the other way: the core policy's groups and each agent's groups are pushed
 * to all notificators at start and on each configuration change. Failures in storage, in reading
 * an agent's settings or in one notificator's AddAlert are logged and do not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Replay.Common.Contracts.ApplicationId;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.Configuration;
using Replay.Core.Contracts.Events.Notificators;
using Replay.Logging;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Events
{
    /// <summary>
    /// Stores each event raised through the events service and hands the alerts among them to the
    /// notificators (e-mail, SNMP, syslog, Windows event log). When the alerting configuration
    /// changes, the notificators get the core's and the agents' notification groups again.
    /// </summary>
    public class AlertsNotificationService : BaseService, IAlertsNotificationService
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IEventsServiceInternal _eventsService;
        private readonly IEventsStorageService _eventsStorageService;
        private readonly IApplicationIdService _applicationIdService;
        private readonly IAgentsProvider _agentsProvider;
        private readonly IList<IAlertsNotificator> _notificators;

        public AlertsNotificationService(IEventsServiceInternal eventsService, IEventsStorageService eventsStorageService,
            IApplicationIdService applicationIdService, IAgentsProvider agentsProvider,
            IEmailNotificator emailNotificator, ISnmpNotificator snmpNotificator,
            ISyslogNotificator syslogNotificator, IWindowsEventLogNotificator windowsEventLogNotificator)
        {
            _eventsService = eventsService;
            _eventsStorageService = eventsStorageService;
            _applicationIdService = applicationIdService;
            _agentsProvider = agentsProvider;
            // Absent notificators (null injections) are dropped, so the loops below never see
            // null.
            _notificators = new List<IAlertsNotificator> { emailNotificator, snmpNotificator, syslogNotificator, windowsEventLogNotificator }
                .Where(n => n != null).ToList();
        }

        public override void Initialize()
        {
            base.Initialize();
            // Order matters: notificators are initialized before they get settings, and the
            // handlers are attached last, so no event reaches a notificator before its first
            // settings refresh.
            foreach (var notificator in _notificators)
            {
                notificator.Initialize();
            }
            RefreshSettings();
            _eventsService.EventAdded += OnEventAdded;
            _eventsService.EventsConfigurationChanged += RefreshSettings;
        }

        public void RefreshSettings()
        {
            // Errors are logged, not thrown, because this runs both from Initialize and as the
            // configuration-changed handler; an exception would escape into either caller.
            try
            {
                var configuration = _eventsService.CurrentConfiguration;
                var policy = configuration.CoreAlertsSettings.CoreAlertingPolicy;
                // The default group always comes first: a default D with additional groups A and B
                // gives [D, A, B].
                var coreGroups = new[] { policy.DefaultNotificationGroup }.Concat(policy.AdditionalNotificationGroups).ToList();
                var agentGroups = ReadAgentsGroups();
                foreach (var notificator in _notificators)
                {
                    notificator.RefreshSettings(configuration.CoreAlertsSettings, coreGroups, agentGroups);
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to refresh the alert notification settings");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Detaching the handlers stops the events service from calling into a disposed
                // service and from keeping it reachable.
                _eventsService.EventAdded -= OnEventAdded;
                _eventsService.EventsConfigurationChanged -= RefreshSettings;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Maps each agent id to its alerting policy groups. Agents with no settings or no policy
        /// are left out, and an agent whose settings can't be read is logged and skipped.
        /// </summary>
        private IDictionary<Guid, IEnumerable<AlertNotificationGroup>> ReadAgentsGroups()
        {
            var result = new Dictionary<Guid, IEnumerable<AlertNotificationGroup>>();
            foreach (var agent in _agentsProvider.AllKnownAgents.Values)
            {
                try
                {
                    var settings = agent.Configuration.AlertSettings.Get();
                    if (settings != null && settings.AgentAlertingPolicy != null)
                    {
                        // ToList copies the groups as they are now; a repeated agent id overwrites
                        // the earlier entry.
                        result[agent.Id] = settings.AgentAlertingPolicy.ToList();
                    }
                }
                catch (Exception e)
                {
                    _logger.WarnException(e, "Failed to read the alert settings of agent {0}", agent.Id);
                }
            }
            return result;
        }

        private void OnEventAdded(IEvent eventObject)
        {
            try
            {
                // An event without a type is stored as if persistent; only a type with
                // IsPersistent false keeps it out of storage.
                if (eventObject.EventType == null || eventObject.EventType.IsPersistent)
                {
                    // The store is not awaited: its failures surface only through this
                    // faulted-only continuation, while exceptions thrown before the task exists,
                    // such as while building the record, go to the catch below.
                    _eventsStorageService.AddAsync(ToRecord(eventObject)).ContinueWith(
                        task => _logger.ErrorException(task.Exception, "Failed to store event {0}", eventObject.Id),
                        System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to store event {0}", eventObject.Id);
            }

            // A storage failure does not stop alerting; events that are not alerts end here.
            if (!eventObject.IsAlert)
            {
                return;
            }
            foreach (var notificator in _notificators)
            {
                // Each notificator is isolated, so one that throws doesn't keep the alert from the
                // others.
                try
                {
                    notificator.AddAlert(eventObject);
                }
                catch (Exception e)
                {
                    _logger.ErrorException(e, "Notificator {0} failed to take alert {1}", notificator.GetType().Name, eventObject.Id);
                }
            }
        }

        private EventRecord ToRecord(IEvent eventObject)
        {
            var details = eventObject.DetailsInfo;
            // Prefers the declared event class name and falls back to the runtime type of the
            // event object.
            var typeName = eventObject.EventType != null && eventObject.EventType.EventClassType != null
                ? eventObject.EventType.EventClassType.FullName
                : eventObject.GetType().FullName;
            // A new record counts at least one occurrence (0 or a negative count becomes 1),
            // starts its first occurrence at the event's timestamp, and takes Information level
            // when the event has no type.
            var record = new EventRecord
            {
                Id = eventObject.Id,
                CoreId = _applicationIdService.CoreId,
                UtcTimestamp = eventObject.Timestamp,
                UtcTimestampFirstOccurrence = eventObject.Timestamp,
                EventTypeName = typeName,
                Message = eventObject.Message,
                StackTrace = eventObject.StackTrace,
                IsAlert = eventObject.IsAlert,
                IsToastNotificationEnabled = eventObject.IsToastNotificationEnabled,
                RepetitionCount = Math.Max(1, eventObject.RepetitionCount),
                EventLevel = eventObject.EventType != null ? eventObject.EventType.EventLevel : EventLevel.Information,
                Base64Hash = ComputeHash(typeName, eventObject.Message)
            };
            // Without details, the record keeps no agent, repository, remote core or job ids.
            if (details != null)
            {
                record.AgentIds = details.AgentIds.ToList();
                record.RepositoryId = details.RepositoryId;
                record.RemoteSlaveCoreId = details.RemoteSlaveCoreId;
                record.RemoteMasterCoreId = details.RemoteMasterCoreId;
                record.JobId = details.JobId;
                record.EventDetailsInfo = details;
            }
            return record;
        }

        private static string ComputeHash(string typeName, string message)
        {
            using (var sha = SHA1.Create())
            {
                // The newline between type name and message keeps pairs like ab + c and a + bc
                // from hashing alike; the 20 bytes of SHA-1 encode to a 28-character Base64
                // string.
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(typeName + "\n" + message)));
            }
        }
    }
}
