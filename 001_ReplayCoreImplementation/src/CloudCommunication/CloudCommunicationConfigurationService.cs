/*
 * Serves the cloud communication settings (an on/off switch and two send periods in minutes) from
 * the stored configuration. It fills in defaults, rejects non-positive periods and raises
 * ConfigurationChanged after a new configuration is applied. Each property reads the configuration
 * afresh through ReadConfiguration, so callers always see the latest applied values.
 */
using System;

using Replay.Core.Contracts.CloudCommunication;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.CloudCommunication
{
    /// <summary>
    /// Keeps whether this Core talks to the vendor cloud and how often it sends its events and
    /// metadata (in minutes); every change is announced, so the senders restart with the new values.
    /// </summary>
    public class CloudCommunicationConfigurationService
        : ConfigurableService<CloudCommunicationConfiguration>, ICloudCommunicationConfigurationService
    {
        public const string ServiceConfigurationName = "CloudCommunicationConfiguration";

        public const int DefaultEventsSendTimeout = 60;

        /// <summary>
        /// 24 * 60 = 1440 minutes, so metadata goes out once a day by default, while events go
        /// every 60 minutes.
        /// </summary>
        public const int DefaultMetadataSendTimeout = 24 * 60;

        public CloudCommunicationConfigurationService(IConfigurationService configurationService)
            : base(configurationService, ServiceConfigurationName, true)
        {
        }

        public event EventHandler<CloudCommunicationConfigurationEventArgs> ConfigurationChanged;

        public bool IsCloudCommunicationEnabled
        {
            get { return ReadConfiguration().IsCloudCommunicationEnabled; }
        }

        public int EventsSendTimeout
        {
            get { return ReadConfiguration().EventsSendTimeout; }
        }

        public int MetadataSendTimeout
        {
            get { return ReadConfiguration().MetadataSendTimeout; }
        }

        /// <summary>
        /// The defaults start with cloud communication switched off.
        /// </summary>
        protected override CloudCommunicationConfiguration CreateDefaultConfiguration()
        {
            return new CloudCommunicationConfiguration
                   {
                       IsCloudCommunicationEnabled = false,
                       EventsSendTimeout = DefaultEventsSendTimeout,
                       MetadataSendTimeout = DefaultMetadataSendTimeout
                   };
        }

        protected override void CheckConfigurationIsValid(CloudCommunicationConfiguration configuration)
        {
            base.CheckConfigurationIsValid(configuration);

            // A zero or negative period in either field rejects the whole configuration; for
            // example, EventsSendTimeout = 0 throws even when MetadataSendTimeout is 1440.
            if (configuration.EventsSendTimeout <= 0 || configuration.MetadataSendTimeout <= 0)
            {
                throw new InvalidConfigurationException("The send periods of the cloud communication must be positive.");
            }
        }

        protected override void ApplyConfiguration(CloudCommunicationConfiguration oldConfiguration, CloudCommunicationConfiguration newConfiguration)
        {
            base.ApplyConfiguration(oldConfiguration, newConfiguration);

            // The handler is copied to a local so that an unsubscribe between the null check and
            // the call cannot leave it null. Nothing is raised when there is no old configuration,
            // so only a change over an existing one is announced, with the new configuration in
            // the arguments.
            var handler = ConfigurationChanged;
            if (handler != null && oldConfiguration != null)
            {
                handler(this, new CloudCommunicationConfigurationEventArgs(newConfiguration));
            }
        }
    }
}
