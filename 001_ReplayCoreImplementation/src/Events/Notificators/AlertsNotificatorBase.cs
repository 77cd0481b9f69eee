/*
 * Base for alert notificators that match incoming events against core and per-agent subscriptions
 * and hand matches to a background consumer. RefreshSettings rebuilds the subscription lists under
 * a lock and sets IsEnabled, while AddAlert reads them under the same lock, collects the unique
 * options that apply, starts the consumer if needed and enqueues. One task drains a
 * BlockingCollection and calls the derived Process for each item, reporting failures through
 * NotificationFailed. State moves through Stopped, Starting, Started, Stopping and Disposed via
 * Interlocked operations on one int field, with two lock objects coordinating start and stop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts.Settings;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.Configuration;
using Replay.Core.Contracts.Events.Notificators;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Services;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Events.Notificators
{
    public abstract class AlertsNotificatorBase<T> : IAlertsNotificator
        where T : AlertNotificationMethodOptionsBase
    {
        /// <summary>
        /// Key looked up in app settings by InitializeAlertsQueue to set the queue's bound.
        /// </summary>
        protected const string MaximumNotificationQueueSizeOptionName = "maximumNotificatorQueueSize";

        /// <summary>
        /// How long StopAlertsQueueProcessing waits for the consumer task before cancelling its
        /// token anyway.
        /// </summary>
        private const int QueueCompletionTimeout = 5000; // in milliseconds

        private readonly IApplicationConfigService _applicationConfigService;

        /// <summary>
        /// A cancelled source cannot be reset, so StartNotificator replaces it with a new one
        /// before starting another consumer.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Bounded by the configured size, or unbounded if that setting cannot be used; TryAdd on a
        /// full bounded queue returns false at once instead of blocking.
        /// </summary>
        private BlockingCollection<AlertNotificationData<T>> _eventsQueue;

        /// <summary>
        /// Maps an agent id to that agent's enabled subscriptions; agents with none enabled have no
        /// key at all.
        /// </summary>
        private readonly IDictionary<Guid, ICollection<AlertsNotificationSettings<T>>> _agentsSettings;
        private readonly List<AlertsNotificationSettings<T>> _coreSettings;
        /// <summary>
        /// Guards _coreSettings and _agentsSettings so AddAlert never reads a half-rebuilt set
        /// while RefreshSettings runs.
        /// </summary>
        private readonly object _notificationSettingsSyncObject;
        private readonly object _startSyncObject;
        private readonly object _stopSyncObject;
        private Task _queueHandlingTask;
        /// <summary>
        /// Backing int for State so it can be swapped with Interlocked.CompareExchange; it holds
        /// NotificatorState values cast to int.
        /// </summary>
        private int _stateFiled;

        protected abstract ILogger Logger { get; }
        protected abstract IEqualityComparer<T> NotificationOptionsEqualityComparer { get; }
        protected abstract T GetNotificationOptionValue(AlertNotificationGroup group);
        protected abstract void Process(AlertNotificationData<T> alertNotificationData);

        /// <summary>
        /// InitializeAlertsQueue runs before any derived constructor body and calls the abstract
        /// Logger on failure, so an override must work before its own constructor has run, as a
        /// static field does.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "Logger should be overriden in each derived class separately for the cause of class scope")]
        protected AlertsNotificatorBase(IApplicationConfigService applicationConfigService)
        {
            _applicationConfigService = applicationConfigService;
            InitializeAlertsQueue();

            _coreSettings = new List<AlertsNotificationSettings<T>>();
            _agentsSettings = new ConcurrentDictionary<Guid, ICollection<AlertsNotificationSettings<T>>>();
            _notificationSettingsSyncObject = new object();
            _startSyncObject = new object();
            _stopSyncObject = new object();

            _cancellationTokenSource = new CancellationTokenSource();

            State = NotificatorState.Stopped;
        }

        public event EventHandler ServiceStopping;

        public Task InitializationTask { get; set; }

        public bool IsEnabled { get; private set; }

        /// <summary>
        /// Writes go through Interlocked.Exchange and reads are a plain cast. Transitions that
        /// depend on the old value use CompareExchange on the field directly instead of this
        /// setter.
        /// </summary>
        public NotificatorState State
        {
            get { return (NotificatorState)_stateFiled; }
            set { Interlocked.Exchange(ref _stateFiled, (int)value); }
        }

        public event ThreadExceptionEventHandler NotificationFailed;

        public void Initialize()
        {
        }

        /// <summary>
        /// Returns quietly when disabled or when no enabled subscription covers the event.
        /// Otherwise it starts the consumer if State is neither Starting nor Started, then
        /// enqueues.
        /// </summary>
        public void AddAlert(IEvent alert)
        {
            if (State == NotificatorState.Disposed)
            {
                throw new ObjectDisposedException(SafeFormatter.Format(EventsLocalization.Culture, EventsLocalization.NotificatorWasDisposedErrorMessage, GetType().FullName));
            }

            if (!IsEnabled)
            {
                return;
            }

            IEnumerable<T> notificationSettings = null;
            lock (_notificationSettingsSyncObject)
            {
                // Matching runs under the lock, but the result is a fresh list, so the rest of the
                // method works on it without holding the lock.
                notificationSettings = GetAlertNotificationSettings(alert);
            }

            if (notificationSettings == null || !notificationSettings.Any())
            {
                return;
            }

            // Checked without the start lock; StartNotificator rechecks under its own lock, so two
            // callers racing here still start one consumer.
            if ((State != NotificatorState.Starting) && (State != NotificatorState.Started))
            {
                StartNotificator();
            }

            // Derived classes may reshape or filter the matched options here; the base returns
            // them unchanged.
            notificationSettings = PreprocessNotificationSettings(notificationSettings);
            Enqueue(alert, notificationSettings);
        }

        /// <summary>
        /// General settings go to the derived hook first, then the subscription lists are rebuilt.
        /// That rebuild may flip IsEnabled and, on a change to false, begin stopping the consumer.
        /// </summary>
        public void RefreshSettings(CoreAlertsSettings generalSettings, IEnumerable<AlertNotificationGroup> coreSettings, IDictionary<Guid, IEnumerable<AlertNotificationGroup>> agentsSettings)
        {
            if (State == NotificatorState.Disposed)
            {
                throw new ObjectDisposedException(SafeFormatter.Format(EventsLocalization.Culture, EventsLocalization.NotificatorWasDisposedErrorMessage, GetType().FullName));
            }

            RefreshGeneralSettings(generalSettings);
            RefreshNotificationSettings(coreSettings, agentsSettings);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is a dispose, it shouldn't throw")]
        [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "There's no need for a finalizer here, as there are no unmanaged resources to release")]
        public void Dispose()
        {
            try
            {
                Logger.Debug("Disposing notificator");
                // Set first, so AddAlert and RefreshSettings throw ObjectDisposedException from
                // here on.
                State = NotificatorState.Disposed;
                // Must run before the queue and token source are disposed, because it completes
                // the queue, waits on the consumer and cancels the token.
                StopAlertsQueueProcessing();
                _eventsQueue.Dispose();
                _cancellationTokenSource.Dispose();

                _eventsQueue = null;
                _cancellationTokenSource = null;

                GC.SuppressFinalize(this);
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so Dispose itself does not throw.
                Logger.ErrorException(ex, "Failed to dispose notificator");
            }
        }

        protected virtual void RefreshGeneralSettings(CoreAlertsSettings generalSettings)
        {
        }

        /// <summary>
        /// Virtual hook that turns raw groups into per-method settings; the base makes one entry
        /// per group via GetSingleNotificationGroupSettings.
        /// </summary>
        protected virtual IEnumerable<AlertsNotificationSettings<T>> GetCoreSettings(IEnumerable<AlertNotificationGroup> coreSettings)
        {
            return GetSingleNotificationGroupSettings(coreSettings);
        }

        /// <summary>
        /// Same conversion per agent, keeping the caller's agent ids as keys.
        /// </summary>
        protected virtual IDictionary<Guid, IEnumerable<AlertsNotificationSettings<T>>> GetAgentsSettings(IDictionary<Guid, IEnumerable<AlertNotificationGroup>> agentsSettings)
        {
            return agentsSettings.ToDictionary(agent => agent.Key, agent => GetSingleNotificationGroupSettings(agent.Value));
        }

        protected virtual IEnumerable<T> PreprocessNotificationSettings(IEnumerable<T> notificationSettings)
        {
            return notificationSettings;
        }

        /// <summary>
        /// Does not block: a full queue makes TryAdd return false, a completed queue throws
        /// InvalidOperationException and a disposed one throws ObjectDisposedException. All three
        /// are only logged, and the alert is dropped.
        /// </summary>
        protected void Enqueue(IEvent alert, IEnumerable<T> notificationSettings)
        {
            Logger.Debug("Enqueuing alert of type {0} with timestamp {1}", alert.EventType.EventKind.EventFullName, alert.Timestamp);

            try
            {
                if (!_eventsQueue.TryAdd(new AlertNotificationData<T>(alert, notificationSettings)))
                {
                    Logger.Debug("Failed to enqueue alert of type {0} with timestamp {1}", alert.EventType.EventKind.EventFullName, alert.Timestamp);
                }
            }
            catch (ObjectDisposedException ex)
            {
                Logger.DebugException(ex, "Alerts notificator queue processing was stopped");
            }
            catch (InvalidOperationException ex)
            {
                Logger.DebugException(ex, "Alerts notificator queue processing was stopped");
            }
        }

        protected void StartNotificator()
        {
            Logger.Debug("Starting notificator");

            lock (_startSyncObject)
            {
                // Only the caller that moves the state out of Stopped or Stopping goes on, so
                // concurrent alerts start one handler.
                var previousState = State;
                if ((previousState != NotificatorState.Stopped) && (previousState != NotificatorState.Stopping))
                {
                    return;
                }

                // Makes the claim to Starting atomic against writers that do not take this lock,
                // such as StopNotificator's setter or Dispose. If the state moved since it was
                // read, this caller backs out.
                if (Interlocked.CompareExchange(ref _stateFiled, (int)NotificatorState.Starting, (int)previousState) != (int)previousState)
                {
                    return;
                }

                // While stopping, the earlier handler is still consuming and keeps doing so.
                if ((previousState == NotificatorState.Stopping) && (_queueHandlingTask != null) && !_queueHandlingTask.IsCompleted)
                {
                    // State stays Starting and the running consumer is kept. The pending stop task
                    // then leaves it alone, because its compare-exchange only matches Stopping and
                    // its spin ends once the state is no longer Stopping.
                    return;
                }

                // A source cancelled by an earlier stop would end the new consumer at once, so it
                // is replaced before its token is taken.
                if (_cancellationTokenSource.IsCancellationRequested)
                {
                    _cancellationTokenSource = new CancellationTokenSource();
                }

                // QueueHandler reads _cancellationTokenSource from the field, which by then holds
                // the source set just above.
                _queueHandlingTask = Task.Factory.StartNew(QueueHandler, _cancellationTokenSource.Token).IgnoreExceptions();
            }
        }

        /// <summary>
        /// Copies the delegate to a local so a handler removed between the null check and the call
        /// cannot cause a NullReferenceException.
        /// </summary>
        protected virtual void OnNotificationFailed(ThreadExceptionEventArgs e)
        {
            var handler = NotificationFailed;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Marks Stopping at once and does the waiting on a background task. That task spins until
        /// the queue is empty or the state leaves Stopping, then, under the start lock, moves
        /// Stopping to Stopped and cancels the token so the consumer's loop ends. A repeated call
        /// while already Stopping does nothing.
        /// </summary>
        private void StopNotificator()
        {
            // Captured so that, if the stop task faults, the state can be put back to what it was
            // before Stopping.
            var previousState = State;
            if (State != NotificatorState.Stopping)
            {
                Logger.Debug("Stopping notificator");
                State = NotificatorState.Stopping;

                Task.Factory.StartNew(() =>
                {
                    if (State != NotificatorState.Stopped)
                    {
                        lock (_stopSyncObject)
                        {
                            if (State != NotificatorState.Stopped)
                            {
                                // Spins instead of blocking. It ends early if StartNotificator or
                                // Dispose moves the state off Stopping, and in that case the
                                // compare-exchange below changes nothing and no cancel happens.
                                SpinWait.SpinUntil(() => _eventsQueue.Count == 0 || State != NotificatorState.Stopping);
                                // Holding the start lock keeps the move to Stopped and the
                                // cancellation from interleaving with a StartNotificator call that
                                // is deciding whether to reuse the running consumer.
                                lock (_startSyncObject)
                                {
                                    Interlocked.CompareExchange(ref _stateFiled, (int)NotificatorState.Stopped, (int)NotificatorState.Stopping);
                                    if (State == NotificatorState.Stopped)
                                    {
                                        Logger.Debug("Notificator was stopped");
                                        _cancellationTokenSource.Cancel();
                                    }
                                }
                            }
                        }
                    }
                }).ContinueWith(x =>
                {
                    // Reached with an exception only when the stop task itself failed; the earlier
                    // state is restored and the error logged.
                    if (x.Exception != null)
                    {
                        State = previousState;
                        Logger.ErrorException(x.Exception, "Failed to stop notificator");
                    }
                });
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This shouldn't throw any exception no matter what")]
        private void QueueHandler()
        {
            try
            {
                // Only a task whose state is still Starting goes on. If a stop or dispose got in
                // first, it returns without consuming.
                Interlocked.CompareExchange(ref _stateFiled, (int)NotificatorState.Started, (int)NotificatorState.Starting);
                if (State != NotificatorState.Started)
                {
                    return;
                }

                Logger.Debug("Notificator was started");

                // Blocks waiting for items and ends when the queue is completed and empty. It
                // throws OperationCanceledException once the token is cancelled, which the catch
                // below logs.
                foreach (var alertNotificationData in _eventsQueue.GetConsumingEnumerable(_cancellationTokenSource.Token))
                {
                    IEvent alert = alertNotificationData.Alert;

                    Logger.Trace("Processing alert of type {0} with timestamp {1}", alert.EventType.EventKind.EventFullName, alert.Timestamp);

                    try
                    {
                        // A failure on one alert is logged and raised through NotificationFailed,
                        // and the loop goes on with the next alert.
                        Process(alertNotificationData);
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException(ex, "Failed to process alert of type {0} with timestamp {1}", alert.EventType.EventKind.EventFullName, alert.Timestamp);
                        var eventArg = new ThreadExceptionEventArgs(ex);
                        OnNotificationFailed(eventArg);
                    }
                }
            }
            catch (ObjectDisposedException ex)
            {
                Logger.DebugException(ex, "Alerts notificator queue processing was stopped");
            }
            catch (OperationCanceledException ex)
            {
                Logger.DebugException(ex, "Alerts notificator queue processing was stopped");
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to log exception if there would be any")]
        private void InitializeAlertsQueue()
        {
            try
            {
                string queueSizeStr = _applicationConfigService.GetValueFromAppSettings(MaximumNotificationQueueSizeOptionName);
                var queueSize = int.Parse(queueSizeStr, CultureInfo.InvariantCulture);
                _eventsQueue = new BlockingCollection<AlertNotificationData<T>>(queueSize);
            }
            catch (Exception ex)
            {
                Logger.ErrorException(ex, "Failed to retrieve maximum notificator queue size from app.config");
                _eventsQueue = new BlockingCollection<AlertNotificationData<T>>();
            }
        }

        /// <summary>
        /// The new lists are built outside the lock, including the derived hook calls, so only the
        /// swap in ApplyNewSettings holds it.
        /// </summary>
        private void RefreshNotificationSettings(IEnumerable<AlertNotificationGroup> coreSettings, IDictionary<Guid, IEnumerable<AlertNotificationGroup>> agentsSettings)
        {
            IEnumerable<AlertsNotificationSettings<T>> newCoreSettings = GetCoreSettings(coreSettings);
            IDictionary<Guid, IEnumerable<AlertsNotificationSettings<T>>> newAgentsSettings = GetAgentsSettings(agentsSettings);

            lock (_notificationSettingsSyncObject)
            {
                ApplyNewSettings(newCoreSettings, newAgentsSettings);
            }
        }

        private void ApplyNewSettings(IEnumerable<AlertsNotificationSettings<T>> newCoreSettings, IDictionary<Guid, IEnumerable<AlertsNotificationSettings<T>>> newAgentsSettings)
        {
            ApplyCoreSettings(newCoreSettings);
            ApplyAgentsSettings(newAgentsSettings);

            // Runs after both lists are replaced, because IsEnabled is computed from their counts.
            UpdateNotificatorState();
        }

        private void ApplyCoreSettings(IEnumerable<AlertsNotificationSettings<T>> newCoreSettings)
        {
            _coreSettings.Clear();
            // Clear comes first, so a null or empty input leaves no core subscriptions instead of
            // keeping the old ones.
            if (newCoreSettings != null && newCoreSettings.Count() > 0)
            {
                _coreSettings.AddRange(GetEnabledNotificationOptions(newCoreSettings));
            }
        }

        private void ApplyAgentsSettings(IDictionary<Guid, IEnumerable<AlertsNotificationSettings<T>>> newAgentsSettings)
        {
            // Rebuilt from scratch on each refresh, so an agent missing from the new input loses
            // its settings.
            _agentsSettings.Clear();

            if (newAgentsSettings != null && newAgentsSettings.Count > 0)
            {
                foreach (var agentSettings in newAgentsSettings)
                {
                    var enabledAgentNotificationOptions = GetEnabledNotificationOptions(agentSettings.Value);
                    if (enabledAgentNotificationOptions.Count > 0)
                    {
                        _agentsSettings.Add(agentSettings.Key, enabledAgentNotificationOptions);
                    }
                }
            }
        }

        private static ICollection<AlertsNotificationSettings<T>> GetEnabledNotificationOptions(IEnumerable<AlertsNotificationSettings<T>> notificationSettingses)
        {
            // ToList materializes the filter once, so the stored collection is a fixed snapshot of
            // the enabled entries.
            return notificationSettingses.Where(x => x.NotificationSettings.Enabled).ToList();
        }

        private void UpdateNotificatorState()
        {
            // Enabled while at least one core or agent subscription survived filtering. Only a
            // change from true to false stops the consumer; a change from false to true just sets
            // the flag, and the consumer starts on the next matching alert.
            bool isNotificatorEnabled = _coreSettings.Count > 0 || _agentsSettings.Count > 0;
            if (IsEnabled && !isNotificatorEnabled)
            {
                StopNotificator();
            }

            IsEnabled = isNotificatorEnabled;
        }

        /// <summary>
        /// Core subscriptions apply to every alert; agent subscriptions are added only for events
        /// whose scope includes Local and that list agent ids. For example, an alert for agents A
        /// and B collects core matches, then A's, then B's, skipping options already in the list.
        /// </summary>
        private IEnumerable<T> GetAlertNotificationSettings(IEvent alert)
        {
            var aggregateNotificationSettings = new List<T>();
            AggregateUniqueNotificationSettings(aggregateNotificationSettings, alert, _coreSettings);

            if ((alert.EventType.EventScope & EventScope.Local) == EventScope.Local && alert.DetailsInfo.AgentIds != null && alert.DetailsInfo.AgentIds.Any())
            {
                foreach (var agentId in alert.DetailsInfo.AgentIds)
                {
                    if (_agentsSettings.ContainsKey(agentId))
                    {
                        AggregateUniqueNotificationSettings(aggregateNotificationSettings, alert, _agentsSettings[agentId]);
                    }
                }
            }

            return aggregateNotificationSettings;
        }

        private void AggregateUniqueNotificationSettings(ICollection<T> aggregateNotificationSettings, IEvent alert, IEnumerable<AlertsNotificationSettings<T>> alertsNotificationSettings)
        {
            // The event type must be named in the subscription itself or by one of its ancestor
            // types.
            foreach (var alertNotificationSettings in alertsNotificationSettings.Where(x => x.NotificationSettings.Enabled && ContainsSettingsForSpecificEventType(x.Alerts, alert.EventType)))
            {
                // server may send duplicate notification settings, ignore exact same duplications
                if (!aggregateNotificationSettings.Contains(alertNotificationSettings.NotificationSettings, NotificationOptionsEqualityComparer))
                {
                    aggregateNotificationSettings.Add(alertNotificationSettings.NotificationSettings);
                }
            }
        }

        /// <summary>
        /// Walks up ParentEventType, so subscribing to a parent's full name covers its descendants;
        /// a child event whose parent is listed matches on the second call. Names must match
        /// exactly.
        /// </summary>
        private static bool ContainsSettingsForSpecificEventType(System.Collections.Specialized.StringCollection alertCollection, IEventType eventType)
        {
            if (alertCollection.Contains(eventType.EventKind.EventFullName))
            {
                return true;
            }

            if (eventType.ParentEventType != null)
            {
                return ContainsSettingsForSpecificEventType(alertCollection, eventType.ParentEventType);
            }

            return false;
        }

        /// <summary>
        /// Builds one entry per group, with the options from the derived GetNotificationOptionValue
        /// and the names of the group's enabled events. Disabled options are kept here and filtered
        /// out later when the settings are applied.
        /// </summary>
        private IEnumerable<AlertsNotificationSettings<T>> GetSingleNotificationGroupSettings(IEnumerable<AlertNotificationGroup> settingsGroups)
        {
            var filled = new Collection<AlertsNotificationSettings<T>>();
            foreach (var group in settingsGroups)
            {
                var each = new AlertsNotificationSettings<T> { NotificationSettings = GetNotificationOptionValue(group) };
                each.Alerts.AddRange(group.EnabledEvents.Select(x => x.Event).ToArray());
                filled.Add(each);
            }
            return filled;
        }

        /// <summary>
        /// CompleteAdding makes further TryAdd calls throw and lets the consumer finish items
        /// already queued. After at most QueueCompletionTimeout milliseconds, the token is
        /// cancelled, which ends a consumer that is still running.
        /// </summary>
        private void StopAlertsQueueProcessing()
        {
            Logger.Debug("Stopping alerts queue processing completely");
            _eventsQueue.CompleteAdding();

            try
            {
                if (_queueHandlingTask != null)
                {
                    // Wait returns false on timeout instead of throwing; an AggregateException
                    // comes only from a faulted or cancelled task.
                    if (!_queueHandlingTask.Wait(QueueCompletionTimeout))
                    {
                        Logger.Debug("Timeout reached while stopping alerts queue");
                    }
                }
            }
            catch (AggregateException ex)
            {
                Logger.DebugException(ex, "Notificator queue processing thread failed with an exception");
            }

            _cancellationTokenSource.Cancel();
        }
    }
}
