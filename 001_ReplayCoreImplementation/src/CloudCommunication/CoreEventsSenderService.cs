/*
 * Uploads this core's event history to the cloud portal in two backwards walks by timestamp. A
 * background task sends events older than a saved boundary, and a periodic timer sends events
 * newer than the last completed pass. Each batch is serialized to a string and pushed through a
 * lazily created cloud channel. Each walk saves its position in the service configuration after
 * every batch, so a restart resumes instead of starting over. Sending runs only while cloud
 * communication, the privacy policy and the license allow it, and each subscribed change stops the
 * task and timer and starts them again when still allowed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts.ApplicationId;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Core.Implementation.CloudCommunication.Helpers;
using Replay.Core.Contracts.CloudCommunication;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.DataContracts.Filter;
using Replay.Core.Contracts.StatusSummary;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Implementation.Events;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;
using Cloud.Common.Communication.Wcf;
using Cloud.Common.Contracts.OnPremiseApps;
using System.Diagnostics.CodeAnalysis;
using Cloud.Common.Contracts.Serialization;

namespace Replay.Core.Implementation.CloudCommunication
{
    /// <summary>
    /// Sends core events to Cloud.
    /// </summary>
    public class CoreEventsSenderService
        : ConfigurableService<CoreEventsSenderServiceConfiguration>, ICoreEventsSenderService
    {
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();
        
        private const string ServiceConfigurationName = "CoreEventsSenderService";

        /// <summary>
        /// Created on first use, so certificate lookup and channel creation happen only when a
        /// batch is sent. PublicationOnly lets concurrent first callers each run the factory while
        /// one channel is kept, and a factory that throws is retried on the next access.
        /// </summary>
        private readonly Lazy<IOnPremiseCoreEventsService> _onPremiseCoreEventsServiceServiceChannel;
        private readonly IEventsServiceInternal _eventsService;
        private readonly IApplicationIdService _applicationIdService;
        private readonly ICloudCommunicationConfigurationService _cloudCommunicationConfigurationService;
        private readonly ILicenseService _licenseService;

        private bool _cloudCommunicationEnabled;
        /// <summary>
        /// Shared by the old-events task and the timer-driven new-events pass; null while
        /// processing is stopped.
        /// </summary>
        private CancellationTokenSource _eventsSendingCancellationToken;
        private Task _oldCoreEventsSenderTask;
        private CoreEventsSenderServiceConfiguration _currentServiceConfiguration;
        /// <summary>
        /// Taken in minutes from EventsSendTimeout; it also sets the first timer delay (half) and
        /// the old-events start delay (a third).
        /// </summary>
        private TimeSpan _sendEventsPeriod;
        private Timer _sendEventsTimer;

        // Lock that we use to prevent overlapping execution of SendNewCoreEventsToPortal method.
        private readonly object _timerOverlapLock = new object();

        /// <summary>
        /// These only mirror persisted values: the properties below reload them from the
        /// configuration on every read, so the configuration holds the real state.
        /// </summary>
        private DateTime _sendingNewEventsStartTime;
        private DateTime _sendingNewEventsPointer;
        private DateTime _sendingNewEventsEndTime;
        private DateTime _sendingOldEventsEndTime;

        /// <summary>
        /// CoreEventsSenderService constructor.
        /// </summary>
        public CoreEventsSenderService(
            ICloudChannelFactory<IOnPremiseCoreEventsService> onPremiseCoreEventsServiceChannelFactory,
            ICloudCertificateService cloudCertificateService,
            IEventsServiceInternal eventsService,
            IApplicationIdService applicationIdService,
            IConfigurationService configurationService,
            ICloudCommunicationConfigurationService cloudCommunicationConfigurationService,
            ILicenseService licenseService)
            : base(configurationService, ServiceConfigurationName, true)
        {
            _onPremiseCoreEventsServiceServiceChannel = new Lazy<IOnPremiseCoreEventsService>(
                () => onPremiseCoreEventsServiceChannelFactory.CreateChannel(
                    cloudCertificateService.GetCloudCertificate(CancellationToken.None)), LazyThreadSafetyMode.PublicationOnly);
            _eventsService = eventsService;
            _applicationIdService = applicationIdService;
            _cloudCommunicationConfigurationService = cloudCommunicationConfigurationService;
            _licenseService = licenseService;
        }

        /// <summary>
        /// Newest timestamp of the new-events pass in progress; DateTime.MaxValue means no pass has
        /// started, so the next tick begins from the top. Each assignment is written to
        /// configuration at once.
        /// </summary>
        private DateTime SendingNewEventsStartTime
        {
            get
            {
                _sendingNewEventsStartTime = _currentServiceConfiguration.SendingNewEventsStartTime;
                return _sendingNewEventsStartTime;
            }
            set
            {
                _sendingNewEventsStartTime = value;
                _currentServiceConfiguration.SendingNewEventsStartTime = _sendingNewEventsStartTime;
                WriteConfiguration(_currentServiceConfiguration);
            }
        }

        /// <summary>
        /// Position of the backwards walk inside the current pass; an unset stored value
        /// (DateTime.MinValue) falls back to the start time.
        /// </summary>
        private DateTime SendingNewEventsPointer
        {
            get
            {
                _sendingNewEventsPointer = _currentServiceConfiguration.SendingNewEventsPointer != DateTime.MinValue
                    ? _currentServiceConfiguration.SendingNewEventsPointer
                    : SendingNewEventsStartTime;
                return _sendingNewEventsPointer;
            }
            set
            {
                _sendingNewEventsPointer = value;
                _currentServiceConfiguration.SendingNewEventsPointer = _sendingNewEventsPointer;
                WriteConfiguration(_currentServiceConfiguration);
            }
        }

        /// <summary>
        /// Lower bound for new events: the start time of the last completed pass, below which the
        /// next pass does not look.
        /// </summary>
        private DateTime SendingNewEventsEndTime
        {
            get
            {
                _sendingNewEventsEndTime = _currentServiceConfiguration.SendingNewEventsEndTime;
                return _sendingNewEventsEndTime;
            }
            set
            {
                _sendingNewEventsEndTime = value;
                _currentServiceConfiguration.SendingNewEventsEndTime = _sendingNewEventsEndTime;
                WriteConfiguration(_currentServiceConfiguration);
            }
        }

        /// <summary>
        /// Boundary of the old-events walk; each batch moves it down to the oldest timestamp sent.
        /// </summary>
        private DateTime SendingOldEventsEndTime
        {
            get
            {
                _sendingOldEventsEndTime = _currentServiceConfiguration.SendingOldEventsEndTime;
                return _sendingOldEventsEndTime;
            }
            set
            {
                _sendingOldEventsEndTime = value;
                _currentServiceConfiguration.SendingOldEventsEndTime = _sendingOldEventsEndTime;
                WriteConfiguration(_currentServiceConfiguration);
            }
        }

        /// <summary>
        /// Re-evaluated on every access, so the license service is queried each time; all four
        /// conditions must hold.
        /// </summary>
        private bool ShouldProcessEvents => _cloudCommunicationEnabled
            && _licenseService.GetPrivacyPolicy() == PrivacyPolicy.Level_1
            && _licenseService.IsKeySpecifiedAndValid
            && _licenseService.IsPhoneHomeEnable;

        /// <summary>
        /// See <see cref="ConfigurableService{T}.Initialize" />.
        /// </summary>
        public override void Initialize()
        {
            // Configuration must be loaded before StartProcessingEvents, because the task and
            // timer read their positions through properties that dereference
            // _currentServiceConfiguration.
            base.Initialize();
            _currentServiceConfiguration = ReadConfiguration();
            _cloudCommunicationEnabled = _cloudCommunicationConfigurationService.IsCloudCommunicationEnabled;
            _sendEventsPeriod = TimeSpan.FromMinutes(_cloudCommunicationConfigurationService.EventsSendTimeout);

            if (ShouldProcessEvents)
            {
                StartProcessingEvents();
            }

            // Subscribed after the first start; all three handlers go through RestartProcessing.
            _cloudCommunicationConfigurationService.ConfigurationChanged += OnConfigurationChanged;
            _licenseService.PrivacyPolicyChanged += OnPrivacyPolicyChanged;
            _licenseService.GroupKeyHasBeenChanged += OnGroupKeyHasBeenChanged;
        }

        /// <summary>
        /// See <see cref="ICoreEventsSenderService.SendNewCoreEventsToPortal" />.
        /// </summary>
        public void SendNewCoreEventsToPortal()
        {
            // Timer ticks and outside callers both enter here, so a tick that fires while a
            // previous pass is still paging waits instead of walking the same window at the same
            // time.
            lock (_timerOverlapLock)
            {
                SendNewCoreEventsToPortalInternal();
            }
        }

        /// <summary>
        /// See <see cref="ConfigurableService{TConfiguration}.ApplyConfiguration" />
        /// </summary>
        protected override void ApplyConfiguration(CoreEventsSenderServiceConfiguration oldConfiguration,
            CoreEventsSenderServiceConfiguration newConfiguration)
        {           
            // The position properties read from this object, so they follow the reload.
            _currentServiceConfiguration = ReadConfiguration();                                   
        }

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="CoreEventsSenderService"/> and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">True if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Handlers are removed before stopping so a late configuration or license event
                // cannot start processing again.
                _cloudCommunicationConfigurationService.ConfigurationChanged -= OnConfigurationChanged;
                _licenseService.PrivacyPolicyChanged -= OnPrivacyPolicyChanged;
                _licenseService.GroupKeyHasBeenChanged -= OnGroupKeyHasBeenChanged;
                StopProcessingEvents();
            }
            base.Dispose(disposing);
        }

        private void StopProcessingEvents()
        {
            // The task goes first: cancelling its token also stops a running new-events pass
            // between batches before the timer is torn down.
            DisposeEventsSenderTask();
            DisposeTimer();
        }

        private void DisposeEventsSenderTask()
        {
            if (_eventsSendingCancellationToken == null)
            {
                return;
            }

            // Signalling cancellation also wakes the task from its WaitOne pauses, so the Wait
            // below does not sit out a full delay.
            _eventsSendingCancellationToken.Cancel();

            if (_oldCoreEventsSenderTask != null)
            {
                try
                {
                    // If the token was cancelled before Task.Run started the delegate, a
                    // TaskCanceledException arrives here; that case is expected and not logged.
                    _oldCoreEventsSenderTask.Wait();
                }
                catch (AggregateException e)
                {
                    if (!(e.InnerException is TaskCanceledException))
                        Logger.DebugException(e, "Error occurred in receive loop task.");
                }
            }
            _oldCoreEventsSenderTask = null;

            // Disposed only after the task has finished, since the task reads this token.
            _eventsSendingCancellationToken.Dispose();
            _eventsSendingCancellationToken = null;
        }

        private void DisposeTimer()
        {
            if (_sendEventsTimer == null)
            {
                return;
            }

            using (var waitHandle = new ManualResetEvent(false))
            {
                // Dispose(WaitHandle) signals the handle once running callbacks complete; the
                // 5-second wait keeps shutdown bounded if a pass is still sending.
                _sendEventsTimer.Dispose(waitHandle);
                waitHandle.WaitOne(TimeSpan.FromSeconds(5));
                _sendEventsTimer = null;
            }
        }

        private void OnConfigurationChanged(object sender, CloudCommunicationConfigurationEventArgs newConfiguration)
        {
            _cloudCommunicationEnabled = newConfiguration.CloudCommunicationConfiguration.IsCloudCommunicationEnabled;
            _sendEventsPeriod = TimeSpan.FromMinutes(newConfiguration.CloudCommunicationConfiguration.EventsSendTimeout);
            RestartProcessing();
        }
        
        private void OnGroupKeyHasBeenChanged(object sender, LicenseKeyChangedEventArgs licenseKeyChangedEventArgs)
        {
            RestartProcessing();
        }

        private void OnPrivacyPolicyChanged(object sender, PrivacyPolicyChangedEventArgs privacyPolicyChangedEventArgs)
        {
           RestartProcessing();
        }

        /// <summary>
        /// Always stops first, because StartProcessingEvents overwrites the token, task and timer
        /// fields without disposing them. For example, a policy leaving Level_1 only stops;
        /// returning to it stops and starts, and old events resume from the saved boundary.
        /// </summary>
        private void RestartProcessing()
        {
            if (ShouldProcessEvents)
            {
                StopProcessingEvents();
                StartProcessingEvents();
            }
            else
            {
                StopProcessingEvents();
            }
        }

        private void StartProcessingEvents()
        {
            _eventsSendingCancellationToken = new CancellationTokenSource();
            _oldCoreEventsSenderTask = Task.Run(() => SendOldCoreEventsToPortal(_eventsSendingCancellationToken.Token),
                _eventsSendingCancellationToken.Token);
            // Runs only when the task faults, not on success or cancellation; it logs and then
            // throws, which faults this continuation task, and that task is not kept.
            _oldCoreEventsSenderTask.ContinueWith(x =>
            {
                Logger.WarnException(x.Exception, "Failed to send old core events to Rapid Recovery Portal.");
                throw new AggregateException( "Failed to send old core events to Rapid Recovery Portal.", x.Exception);
            }, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            // First tick after half a period, then every period: with EventsSendTimeout of 30, the
            // old-events task begins at 10 minutes and the timer first fires at 15.
            _sendEventsTimer = new Timer(SendEventsToPortalByTimer, null, new TimeSpan(_sendEventsPeriod.Ticks / 2), _sendEventsPeriod);
        }


        private void SendOldCoreEventsToPortal(CancellationToken cancellationToken)
        {
            // Cancellation ends this wait early and is checked right after.
            cancellationToken.WaitHandle.WaitOne((int) (_sendEventsPeriod.TotalMilliseconds / 3));

            if (cancellationToken.IsCancellationRequested)
            {
                Logger.Debug("Canceled sending old events.");
                return;
            }

            Logger.Debug("Start sending old events to portal.");

            var eventSearchParameters = new EventSearchParameters
            {
                CoreIds = new GuidCollection {_applicationIdService.CoreId},
                EndTime = SendingOldEventsEndTime,
                StartTime = DateTime.MinValue               
            };

            // This first query uses arguments (1, 1); anything newer than the boundary is filtered
            // out, and what remains is sent on its own.
            var eventSummaries = _eventsService.GetEventsByPage(1, 1, eventSearchParameters);

            var filteredEventSummariesCollection =
                new EventSummariesCollection(
                    eventSummaries.Where(x => x.UtcTimestamp <= SendingOldEventsEndTime));

            if (filteredEventSummariesCollection.Count != 0 && !cancellationToken.IsCancellationRequested)
            {
                var sendingEventsBytes = SerializationHelper.SerializeToString(filteredEventSummariesCollection,
                    filteredEventSummariesCollection.GetType());
                _onPremiseCoreEventsServiceServiceChannel.Value.SendCoreEvents(_applicationIdService.CoreId, sendingEventsBytes);

                // Persisted through the property setter before the next query uses it.
                SendingOldEventsEndTime = filteredEventSummariesCollection.First().UtcTimestamp;
                eventSearchParameters.EndTime = SendingOldEventsEndTime;
            }

            // Each round pages below the boundary with arguments (100, 1), sends the batch, moves
            // the boundary to the batch's last timestamp and pauses 5 seconds. The walk only moves
            // backwards if the service returns events newest first.
            while (filteredEventSummariesCollection.Count != 0 && !cancellationToken.IsCancellationRequested)
            {
                eventSummaries = _eventsService.GetEventsByPage(100, 1, eventSearchParameters);
                // Strict less-than drops the boundary event already sent; an empty result ends the
                // walk.
                filteredEventSummariesCollection = new EventSummariesCollection(
                    eventSummaries.Where(x => x.UtcTimestamp < SendingOldEventsEndTime));

                if (filteredEventSummariesCollection.Count == 0)
                {
                    Logger.Debug("Old events have been sent successfully.");
                    return;
                }

                var sendingEventsBytes = SerializationHelper.SerializeToString(filteredEventSummariesCollection,
                    filteredEventSummariesCollection.GetType());
                _onPremiseCoreEventsServiceServiceChannel.Value.SendCoreEvents(_applicationIdService.CoreId, sendingEventsBytes);

                SendingOldEventsEndTime = filteredEventSummariesCollection.Last().UtcTimestamp;
                eventSearchParameters.EndTime = SendingOldEventsEndTime;
                cancellationToken.WaitHandle.WaitOne(5000);
            }

            Logger.Debug(cancellationToken.IsCancellationRequested
                ? "Canceled sending old events."
                : "Old events have been sent successfully.");
        }

        private void SendNewCoreEventsToPortalInternal()
        {
            Logger.Debug("Start sending new events to portal.");

            // Window runs from the last completed pass's start up to the current pointer.
            var eventSearchParameters = new EventSearchParameters
            {
                CoreIds = new GuidCollection {_applicationIdService.CoreId},
                EndTime = SendingNewEventsPointer,
                StartTime = SendingNewEventsEndTime
            };

            var eventSummaries = _eventsService.GetEventsByPage(1, 1, eventSearchParameters);
            
            var filteredEventSummariesCollection = new EventSummariesCollection(
                eventSummaries.Where(x => x.UtcTimestamp <= SendingNewEventsPointer && x.UtcTimestamp >= SendingNewEventsEndTime));

            // Nothing left in the window while the pointer is not at MaxValue: start and pointer
            // are reset to DateTime.MaxValue and the newest event above the lower bound is fetched
            // again. This also covers the first run, where the stored pointer is unset.
            if (filteredEventSummariesCollection.Count == 0 && SendingNewEventsPointer != DateTime.MaxValue)
            {
                SendingNewEventsStartTime = DateTime.MaxValue;
                eventSearchParameters.EndTime = SendingNewEventsStartTime;
                SendingNewEventsPointer = SendingNewEventsStartTime;
                eventSummaries = _eventsService.GetEventsByPage(1, 1, eventSearchParameters);
                filteredEventSummariesCollection = new EventSummariesCollection(
                    eventSummaries.Where(x => x.UtcTimestamp <= SendingNewEventsPointer && x.UtcTimestamp >= SendingNewEventsEndTime));
            }

            if (filteredEventSummariesCollection.Count != 0 && !_eventsSendingCancellationToken.Token.IsCancellationRequested)
            {
                // Only a fresh pass sends this top event and fixes the pass start at its
                // timestamp; a resumed pass skips the send and continues below its pointer.
                if (SendingNewEventsStartTime == DateTime.MaxValue)
                {
                    var sendingEventsBytes = SerializationHelper.SerializeToString(filteredEventSummariesCollection,
                        filteredEventSummariesCollection.GetType());
                    _onPremiseCoreEventsServiceServiceChannel.Value.SendCoreEvents(_applicationIdService.CoreId, sendingEventsBytes);

                    SendingNewEventsStartTime = filteredEventSummariesCollection.First().UtcTimestamp;
                    eventSearchParameters.EndTime = SendingNewEventsStartTime;
                    SendingNewEventsPointer = SendingNewEventsStartTime;
                }
            }

            // Example with lower bound 10:00 and events at 10:15, 10:10 and 10:05 returned newest
            // first. The top event 10:15 went out above, setting start and pointer to 10:15. This
            // round sends 10:10 and 10:05 and moves the pointer to 10:05, and the next round finds
            // nothing and closes the pass.
            while (filteredEventSummariesCollection.Count != 0 && !_eventsSendingCancellationToken.Token.IsCancellationRequested)
            {
                eventSummaries = _eventsService.GetEventsByPage(100, 1, eventSearchParameters);
                filteredEventSummariesCollection = new EventSummariesCollection(
                    eventSummaries.Where(x => x.UtcTimestamp < SendingNewEventsPointer && x.UtcTimestamp >= SendingNewEventsEndTime));

                if (filteredEventSummariesCollection.Count == 0)
                {
                    // Closing the pass: the lower bound jumps to the pass start (10:15 in the
                    // example), and start and pointer return to MaxValue so the next tick begins a
                    // new pass from the top.
                    SendingNewEventsEndTime = SendingNewEventsStartTime;
                    SendingNewEventsStartTime = DateTime.MaxValue;
                    SendingNewEventsPointer = DateTime.MaxValue;
                    
                    Logger.Debug("New events have been sent successfully.");
                    return;
                }

                var sendingEventsBytes = SerializationHelper.SerializeToString(filteredEventSummariesCollection,
                    filteredEventSummariesCollection.GetType());
                _onPremiseCoreEventsServiceServiceChannel.Value.SendCoreEvents(_applicationIdService.CoreId, sendingEventsBytes);

                SendingNewEventsPointer = filteredEventSummariesCollection.Last().UtcTimestamp;
                eventSearchParameters.EndTime = SendingNewEventsPointer;
                // Same token as the old-events task, so StopProcessingEvents also ends this loop
                // at its next check or pause.
                _eventsSendingCancellationToken.Token.WaitHandle.WaitOne(5000);
            }

            Logger.Debug(_eventsSendingCancellationToken.Token.IsCancellationRequested
                ? "Canceled sending new events."
                : "New events have been sent successfully.");
        }

        /// <summary>
        /// Catches and logs every exception, because one escaping a System.Threading.Timer callback
        /// would end the process; later ticks keep running.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Should not fail here.")]
        private void SendEventsToPortalByTimer(object state)
        {
            try
            {
                SendNewCoreEventsToPortal();
            }
            catch (Exception e)
            {
                ExceptionHandling.LogException(Logger, e, "send new events to portal");
            }
        }
    }
}
