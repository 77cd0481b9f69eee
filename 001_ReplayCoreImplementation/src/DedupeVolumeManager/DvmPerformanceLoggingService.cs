/*
 * Keeps the dedupe volume manager's performance logging settings in line with a stored
 * configuration section. The base class reads and writes that section, and the overrides here pass
 * each accepted configuration on to the injected manager. A configuration that fails validation is
 * never applied: the manager falls back to its own defaults when there is no earlier
 * configuration, and otherwise is left unchanged.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.DedupeVolumeManager
{
    // ReSharper disable once ClassNeverInstantiated.Global

    public class DvmPerformanceLoggingService : ConfigurableService<DvmPerformanceLoggingConfiguration>, IDvmPerformanceLoggingService
    {
        private const string ServiceConfigurationName = "DvmPerformanceLogging";
        private readonly IDedupeVolumeManager _dvm;

        public DvmPerformanceLoggingService(IConfigurationService configurationService, IDedupeVolumeManager dvm) : base(configurationService, ServiceConfigurationName, true)
        {
            _dvm = dvm;
        }
        /// <summary>
        /// Reads return the cached configuration; writes wrap the value and go through
        /// WriteConfiguration rather than setting _dvm directly.
        /// </summary>
        public DvmPerformanceLoggingSettings Settings
        {
            get { return CurrentConfiguration; }

            set { WriteConfiguration(new DvmPerformanceLoggingConfiguration(value)); }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        protected override void ApplyConfiguration(DvmPerformanceLoggingConfiguration oldConfiguration, DvmPerformanceLoggingConfiguration newConfiguration)
        {
            // A null new configuration is ignored, so the manager keeps its present settings.
            if (newConfiguration != null)
            {
                if (!newConfiguration.IsValid())
                {
                    // With no earlier configuration to keep, the manager's defaults are pushed so
                    // it still gets settings from this service.
                    if (oldConfiguration == null)
                    {
                        _dvm.PerformanceLoggingSettings = new DvmPerformanceLoggingConfiguration(_dvm.DefaultPerformanceLoggingSettings);
                        _logger.Warn("New Dvm performance logging settings are not valid. Will use default configuration.");
                    }
                    else
                    {
                        // Nothing is assigned here, so the manager keeps the previously applied
                        // settings.
                        _logger.Warn("New Dvm performance logging settings are not valid. Will use old configuration.");
                    }
                }
                else
                {
                    _dvm.PerformanceLoggingSettings = newConfiguration;
                }
            }
        }

        protected override DvmPerformanceLoggingConfiguration CreateDefaultConfiguration()
        {
            // Defaults come from the manager itself, so they match what the invalid-input fallback
            // above applies.
            return new DvmPerformanceLoggingConfiguration(_dvm.DefaultPerformanceLoggingSettings);
        }

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
    }
}
