/*
 * A configurable service that keeps the Core state retention settings under a fixed configuration
 * name. It logs the configured retention once initialized and rejects a configuration that is null
 * or has a negative retention interval.
 */
namespace Replay.Core.Implementation.PersistCoreState
{
    using System;
    using Replay.Core.Contracts.PersistCoreState;
    using Replay.Logging;
    using Replay.ServiceHost.Contracts.Configuration;
    using Replay.ServiceHost.Implementation.Services;

    /// <summary>
    /// The settings of saving the Core state; the scheduled persist commands read the retention
    /// interval from here each time they run.
    /// </summary>
    public class PersistCoreStateService : ConfigurableService<PersistCoreStateServiceConfiguration>, IPersistCoreStateService
    {
        /// <summary>
        /// The key under which these settings are stored in the configuration service.
        /// </summary>
        public const string ServiceConfigurationName = "PersistCoreStateServiceConfiguration";

        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public PersistCoreStateService(IConfigurationService configurationService)
            : base(configurationService, ServiceConfigurationName, true)
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            Logger.Info("Persist core state service started; saved states are kept for {0}", ReadConfiguration().RetentionInterval);
        }

        protected override void CheckConfigurationIsValid(PersistCoreStateServiceConfiguration configuration)
        {
            // A null configuration is rejected before any of its fields are read.
            if (configuration == null)
            {
                throw new InvalidConfigurationException("The persist core state settings must not be null.");
            }

            // Zero passes validation; the persist job deletes nothing when given a zero interval.
            if (configuration.RetentionInterval < TimeSpan.Zero)
            {
                throw new InvalidConfigurationException("The retention interval of saved Core states must not be negative.");
            }
        }
    }
}
