/*
 * Polls the appliance's overall health status on a timer and raises ApplianceStatusChangedEvent
 * whenever it differs from the last status seen. Initialize starts the timer only when the core
 * features provider reports an appliance, and Dispose stops it. The remembered status starts as
 * NotDefined, so the first successful poll always raises the event. A flag makes a tick return at
 * once while an earlier check is still running, and a failed check is logged and left for the next
 * tick.
 */
namespace Replay.Core.Implementation.Appliance
{
    using System;
    using System.Threading;

    using Replay.Core.Contracts.Appliance;
    using Replay.Core.Contracts.Appliance.Events;
    using Replay.Core.Contracts.Appliance.Health;
    using Replay.Logging;
    using Replay.Common.Contracts.Metadata;
    using Replay.ServiceHost.Implementation.Services;

    public class ApplianceDiagnosticsService : BaseService, IApplianceDiagnosticsService
    {
        /// <summary>
        /// Polling interval for the timer created in Initialize, in seconds.
        /// </summary>
        private const double ApplianceStatusCheckedPeriodInSeconds = 12;

        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IApplianceHealthStatusProvider _applianceHealthStatusProvider;

        private readonly ICoreFeaturesProvider _coreFeaturesProvider;

        /// <summary>
        /// Starts as NotDefined, so the first status the provider returns counts as a change and
        /// raises the event.
        /// </summary>
        private HealthStatus _applianceHealthStatus = HealthStatus.NotDefined;

        private Timer _applianceStatusWatcher;

        /// <summary>
        /// Set for the duration of CheckApplianceStatusChange so that a tick arriving before the
        /// previous one finishes returns without querying the provider.
        /// </summary>
        private bool _checkApplianceStatusChangeInProgress;

        public ApplianceDiagnosticsService(
            ICoreFeaturesProvider coreFeaturesProvider,
            IApplianceHealthStatusProvider applianceHealthStatusProvider)
        {
            _applianceHealthStatusProvider = applianceHealthStatusProvider;
            _coreFeaturesProvider = coreFeaturesProvider;
        }

        public event EventHandler<ApplianceStatusChangedEventArgs> ApplianceStatusChangedEvent;

        public override void Initialize()
        {
            base.Initialize();

            if (_coreFeaturesProvider.IsAppliance)
            {
                // A due time of TimeSpan.Zero runs the first check right away, then every 12
                // seconds. The callback runs on a thread-pool thread, not the caller's. No timer
                // is created when the core is not an appliance, so no event is ever raised.
                _applianceStatusWatcher = new Timer(
                    CheckApplianceStatusChange,
                    null,
                    TimeSpan.Zero,
                    TimeSpan.FromSeconds(ApplianceStatusCheckedPeriodInSeconds));
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // The timer can be null when Initialize never ran or the core is not an appliance,
            // hence the null check.
            if (disposing && _applianceStatusWatcher != null)
            {
                _applianceStatusWatcher.Dispose();
                _applianceStatusWatcher = null;
            }
        }

        private void CheckApplianceStatusChange(object state)
        {
            if (_checkApplianceStatusChangeInProgress)
            {
                return;
            }

            _checkApplianceStatusChangeInProgress = true;

            try
            {
                ApplianceHealthStatus applianceHealthStatus = _applianceHealthStatusProvider.GetApplianceHealthStatus();
                HealthStatus currentApplianceStatus = applianceHealthStatus.ApplianceOverallStatus;

                // The event fires only on a change, so a status that stays the same across ticks
                // is reported once.
                if (_applianceHealthStatus != currentApplianceStatus)
                {
                    _applianceHealthStatus = currentApplianceStatus;
                    // Subscribers are invoked synchronously on the timer thread while the
                    // in-progress flag is still set, so a slow handler makes later ticks skip.
                    if (ApplianceStatusChangedEvent != null)
                    {
                        ApplianceStatusChangedEvent(this, new ApplianceStatusChangedEventArgs(_applianceHealthStatus));
                    }
                }
            }
            catch (Exception ex)
            {
                // The check is retried on the next tick.
                Logger.WarnException(ex, "Failed to check the appliance health status");
            }
            finally
            {
                // Reset in finally so that a provider or handler exception does not block every
                // later check.
                _checkApplianceStatusChangeInProgress = false;
            }
        }
    }
}
