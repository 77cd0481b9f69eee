/*
 * Buffers alerts in a blocking queue that one background task drains, handing each item to the
 * derived Process and logging and swallowing per-item failures. Derived classes implement AddEvent
 * and can build options with GetCombinedAlertNotificationOptions, which merges core groups and
 * then the first agent's groups, before calling Enqueue. RefreshSettings must supply those groups
 * before any merge, since both settings fields start null. StopAlertsQueueProcessing, also run by
 * Dispose, closes adding, gives the consumer a bounded time to drain, then cancels.
 */
namespace Replay.Core.Implementation.Events
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Replay.Core.Contracts.Events;
    using Replay.Core.Contracts.Events.Configuration;

    using Replay.Common.Contracts.Settings;
    using Replay.Logging;
    using Replay.ServiceHost.Implementation.Services;

    /// <remarks>
    /// This class is expected to be extended in classes in different namespaces, so it must be public.
    /// </remarks>
    public abstract class AlertsNotifierBase : BaseService, IAlertsNotifier
    {
        #region Public Constants

        /// <summary>
        /// App settings key whose value InitializeAlertsQueue parses as the queue capacity.
        /// </summary>
        public const string MaximumNotificatorQueueSizeOptionName = "maximumNotificatorQueueSize";
        /// <summary>
        /// Task.Wait reads this as milliseconds, so the consumer gets 30 seconds to drain.
        /// </summary>
        public const int QueueCompletionTimeout = 30000; // 0.5 minute

        #endregion

        #region Readonly & Static Fields

        private readonly IApplicationConfigService _applicationConfigService;
        private readonly CancellationTokenSource _cancellationTokenSource;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Logger is read through InitializeAlertsQueue before the derived constructor body runs,
        /// so a derived Logger must not depend on state that body sets.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "I need to use logger here")]
        protected AlertsNotifierBase(
            IApplicationConfigService applicationConfigService)
        {
            _applicationConfigService = applicationConfigService;
            // The queue and the token source must both exist before the consumer task starts
            // enumerating with that token.
            InitializeAlertsQueue();
            _cancellationTokenSource = new CancellationTokenSource();

            _queueTask = Task.Factory.StartNew(QueueHandler, _cancellationTokenSource.Token).IgnoreExceptions();
        }

        #endregion

        #region Properties

        protected abstract ILogger Logger { get; }

        private BlockingCollection<AlertNotificationDataOld> _eventsQueue;
        /// <summary>
        /// Keyed by agent id; only the first id on an alert is looked up.
        /// </summary>
        private IDictionary<Guid, AlertNotificationGroupsCollection> _agentsSettings;
        private AlertNotificationGroupsCollection _coreSettings;
        private Task _queueTask;

        #endregion

        #region Public Methods and Operators

        public abstract void AddEvent(IEvent alert);

        /// <summary>
        /// The only place where both settings fields are assigned.
        /// </summary>
        public virtual void RefreshSettings(
            AlertNotificationGroupsCollection coreSettings,
            IDictionary<Guid, AlertNotificationGroupsCollection> agentsSettings)
        {
            _coreSettings = coreSettings;
            _agentsSettings = agentsSettings;
        }

        #endregion

        #region Methods

        #region MethodsPublic

        /// <summary>
        /// This is an emergency one, should rarely be used only as a fallbackin very specific cases.
        /// In all other cases there is most likely a cleaner way to do such thing
        /// </summary>
        public void StopAlertsQueueProcessing()
        {
            Logger.Debug("Stopping alerts queue processing");

            // Once adding is closed, the consuming loop ends after the remaining items, and later
            // TryAdd calls throw InvalidOperationException, which Enqueue catches.
            _eventsQueue.CompleteAdding();
            try
            {
                // On timeout Wait returns false while the consumer may still be running; the
                // cancel below then stops it at its next take.
                if (!_queueTask.Wait(QueueCompletionTimeout))
                {
                    Logger.Debug("Timeout reached while stopping alerts queue");
                }
            }
            catch (AggregateException ex)
            {
                Logger.DebugException(ex, "Notifier queue processing thread failed with an exception");
            }

            _cancellationTokenSource.Cancel();
        }

        #endregion MethodsPublic

        #region MethodsPublic

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources; <c>false</c>  to release only unmanaged resources.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                StopAlertsQueueProcessing();

                _eventsQueue.Dispose();
                _cancellationTokenSource.Dispose();

                _eventsQueue = null;
            }

            base.Dispose(disposing);
        }

        protected void Enqueue(IEvent alert, AlertNotificationMethodOptionsBase notificationSettings)
        {
            Logger.Trace("Enqueuing alert of type {0} with timestamp {1}", alert.EventType.EventKind.EventFullName, alert.Timestamp);
            // The catches below cover a queue already disposed (ObjectDisposedException) or closed
            // for adding (InvalidOperationException); both cases are only logged.
            try
            {
                // With no timeout, TryAdd returns false at once when the queue is full, so the
                // alert is dropped and only logged.
                if (!_eventsQueue.TryAdd(new AlertNotificationDataOld(alert, notificationSettings)))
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

        /// <summary>
        /// Returns null when no group enables the alert's event class. Example: core group A
        /// enables it with options a, core group B does not, and agent group C enables it with c;
        /// the core pass yields a, then the agent pass calls combiner(a, c). The combiner returns
        /// nothing, so it must merge its second argument into its first.
        /// </summary>
        protected T GetCombinedAlertNotificationOptions<T>(
            IEvent alert, Func<AlertNotificationGroup, T> notificationOptionsGetter, Action<T, T> notificationOptionsCombiner)
            where T : AlertNotificationMethodOptionsBase, new()
        {
            var result = _coreSettings.Aggregate(
                default(T),
                (current, coreGroup) => GetCombinedAlertNotificationOptionsForGroup(coreGroup, alert, notificationOptionsGetter, current, notificationOptionsCombiner));

            // Alerts without agent ids get only the core result.
            if (alert.DetailsInfo.AgentIds != null && alert.DetailsInfo.AgentIds.Any())
            {
                AlertNotificationGroupsCollection agentSettings;
                if (_agentsSettings.TryGetValue(alert.DetailsInfo.AgentIds.First(), out agentSettings))
                {
                    result = agentSettings.Aggregate(
                        result,
                        (current, agentGroup) =>
                            GetCombinedAlertNotificationOptionsForGroup(
                                agentGroup, alert, notificationOptionsGetter, current, notificationOptionsCombiner));
                }
            }

            return result;
        }

        #endregion

        #region MethodsPrivate

        private static T GetCombinedAlertNotificationOptionsForGroup<T>(
            AlertNotificationGroup group,
            IEvent e,
            Func<AlertNotificationGroup, T> notificationOptionsGetter,
            T options,
            Action<T, T> notificationOptionsCombiner)
        {
            // Entries are compared with EventClassType.ToString(), the full type name, so a group
            // counts only if it lists that exact name.
            if (group.EnabledEvents.Any(item => item.Event == e.EventType.EventClassType.ToString()))
            {
                T currentOptions = notificationOptionsGetter(group);

                // The first matching group's options become the accumulator; later non-null
                // options are merged into it, and null ones are skipped.
                if (options == null)
                {
                    options = currentOptions;
                }
                else
                {
                    if (currentOptions != null)
                    {
                        notificationOptionsCombiner(options, currentOptions);
                    }
                }
            }

            return options;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This shouldn't throw any exception no matter what")]
        private void QueueHandler()
        {
            try
            {
                // Ends normally once adding is closed and the queue is empty; cancellation throws
                // OperationCanceledException and a disposed queue throws ObjectDisposedException,
                // both caught below.
                foreach (var alertData in _eventsQueue.GetConsumingEnumerable(_cancellationTokenSource.Token))
                {
                    var alert = alertData.Alert;
                    Logger.Trace("Processing alert of type {0} with timestamp {1}", alert.EventType.EventKind.EventFullName, alert.Timestamp);
                    try
                    {
                        Process(alertData);
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException(ex, "Failed to process alert of type {0} with timestamp {1}", alert.EventType.EventKind.EventFullName, alert.Timestamp);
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

        [SuppressMessage(
            "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to log exception if there would be any")]
        private void InitializeAlertsQueue()
        {
            try
            {
                var maxSize =
                    _applicationConfigService.GetValueFromAppSettings(MaximumNotificatorQueueSizeOptionName);

                // A null or non-numeric value throws and falls back to an unbounded queue; "500"
                // gives capacity 500, while "abc" gives an unbounded queue.
                int size = int.Parse(maxSize, CultureInfo.InvariantCulture);

                // A capacity below 1 makes this constructor throw ArgumentOutOfRangeException,
                // which also lands in the unbounded fallback.
                _eventsQueue = new BlockingCollection<AlertNotificationDataOld>(size);
            }
            catch (Exception ex)
            {
                Logger.ErrorException(ex, "Failed to retrieve maximum notificator queue size from app.config");
                _eventsQueue = new BlockingCollection<AlertNotificationDataOld>();
            }
        }

        /// <summary>
        /// Runs on the consumer task, one alert at a time; exceptions it throws are logged and do
        /// not stop the loop.
        /// </summary>
        protected abstract void Process(AlertNotificationDataOld alertNotificationData);

        #endregion MethodsPrivate

        #endregion
    }
}
