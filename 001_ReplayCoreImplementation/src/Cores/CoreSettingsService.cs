/*
 * Loads the Core settings and, at start, uses a stored running marker to record whether the last
 * run ended cleanly. Initialize reads the marker, stores the resulting shutdown state in the
 * settings and sets the marker; Dispose clears it again. The defaults name the Core after the
 * machine and take the application base folder as the install path. Validation rejects null
 * settings and blank display names.
 */
namespace Replay.Core.Implementation.Cores
{
    using System;
    using Replay.Core.Contracts.Settings;
    using Replay.Logging;
    using Replay.ServiceHost.Contracts.Configuration;
    using Replay.ServiceHost.Implementation.Services;

    /// <summary>
    /// The settings of the Core as a whole: its display name, install path and the flags other
    /// services read. It also tells whether the Core stopped cleanly the last time: a marker is set
    /// while the service runs and cleared when it is disposed, so a marker found at start means
    /// the previous run ended without a clean stop.
    /// </summary>
    public class CoreSettingsService : ConfigurableService<CoreSettings>, ICoreSettingsService
    {
        public const string ServiceConfigurationName = "CoreSettings";
        public const string RunningMarkerName = "CoreSettings.Running";

        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public CoreSettingsService(IConfigurationService configurationService)
            : base(configurationService, ServiceConfigurationName, true)
        {
        }

        public override void Initialize()
        {
            bool wasRunning;
            // A missing marker, as on the very first start, counts as a clean stop.
            if (!ConfigurationService.TryReadSingleSetting(RunningMarkerName, out wasRunning))
            {
                wasRunning = false;
            }

            // Example: the previous process was killed, so Dispose never cleared the marker; it
            // reads true here and both shutdown fields become Dirty.
            var lastShutdownState = wasRunning ? CoreDirtyShutdownState.Dirty : CoreDirtyShutdownState.Clean;
            var settings = ReadConfiguration();
            settings.LastShutdownState = lastShutdownState;
            settings.DirtyShutdown = lastShutdownState;
            // The shutdown state is written before the marker is set to true, and both writes come
            // before base.Initialize, so this start's state is stored even if the rest of start-up
            // fails.
            ConfigurationService.WriteSingleSetting(ConfigurationName, settings);
            ConfigurationService.WriteSingleSetting(RunningMarkerName, true);

            if (wasRunning)
            {
                Logger.Warn("The Core was not stopped cleanly the last time it ran");
            }

            base.Initialize();
            Logger.Info("Core settings service started for '{0}'", settings.DisplayName);
        }

        protected override CoreSettings CreateDefaultConfiguration()
        {
            return new CoreSettings
            {
                DisplayName = Environment.MachineName,
                InstallPath = AppDomain.CurrentDomain.BaseDirectory,
                LastShutdownState = CoreDirtyShutdownState.Clean,
                DirtyShutdown = CoreDirtyShutdownState.Clean,
                ClientTimeoutSettings = new WCFClientBase.ClientTimeoutSettings()
            };
        }

        protected override void CheckConfigurationIsValid(CoreSettings configuration)
        {
            if (configuration == null)
            {
                throw new InvalidConfigurationException("The Core settings must not be null.");
            }

            if (string.IsNullOrWhiteSpace(configuration.DisplayName))
            {
                throw new InvalidConfigurationException("The display name of the Core must not be blank.");
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The marker is cleared only for a service that was initialized. A write failure is
            // logged rather than thrown so that base.Dispose still runs, but the marker then stays
            // set and the next start reports a dirty shutdown.
            if (disposing && IsInitialized)
            {
                try
                {
                    ConfigurationService.WriteSingleSetting(RunningMarkerName, false);
                }
                catch (Exception exception)
                {
                    Logger.ErrorException(exception, "Unable to record the clean stop of the Core");
                }
            }

            base.Dispose(disposing);
        }
    }
}
