using System;
using System.Reflection;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.ServiceHost.Implementation.Services
{
    /// <summary>
    /// A service with one configuration object, kept as a setting of the configuration service.
    /// </summary>
    public abstract class ConfigurableService<T> : BaseService, IConfigurableService<T>, IBackupableService
        where T : class, new()
    {
        private readonly object _sync = new object();
        private readonly bool _hasGlobalConfiguration;
        private T _currentConfiguration;
        private bool _initializationEnabled = true;

        /// <param name="hasGlobalConfiguration">Whether the configuration is kept even while it is the default one.</param>
        protected ConfigurableService(IConfigurationService configurationService, string configurationName, bool hasGlobalConfiguration)
        {
            ConfigurationService = configurationService;
            ConfigurationName = configurationName;
            _hasGlobalConfiguration = hasGlobalConfiguration;
        }

        protected ConfigurableService(IConfigurationService configurationService, string configurationName)
            : this(configurationService, configurationName, false)
        {
        }

        /// <param name="autoSubscribe">Whether the service follows changes of its stored setting. Every change goes through
        /// <see cref="WriteConfiguration"/>, which also replaces <see cref="CurrentConfiguration"/>, so the flag changes nothing.</param>
        /// <param name="initializationEnabled">Whether <see cref="Initialize"/> applies the stored configuration.</param>
        protected ConfigurableService(IConfigurationService configurationService, string configurationName, bool hasGlobalConfiguration = false, bool autoSubscribe = false, bool initializationEnabled = true)
            : this(configurationService, configurationName, hasGlobalConfiguration)
        {
            _initializationEnabled = initializationEnabled;
        }

        protected IConfigurationService ConfigurationService { get; private set; }

        protected string ConfigurationName { get; private set; }

        /// <summary>
        /// The configuration in force: the one read first or written last. A service may change it and then write it.
        /// </summary>
        protected T CurrentConfiguration
        {
            get
            {
                lock (_sync)
                {
                    return _currentConfiguration ?? (_currentConfiguration = ReadConfiguration());
                }
            }
        }

        /// <summary>
        /// The type of the configuration this service keeps.
        /// </summary>
        public Type ConfigurationType
        {
            get { return typeof(T); }
        }

        /// <summary>
        /// Applies the stored configuration (or the default one) as a change from none.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            if (_initializationEnabled)
            {
                ApplyConfiguration(null, ReadConfiguration());
            }
        }

        /// <summary>
        /// The stored configuration; where none is stored, the default one, stored too where the
        /// configuration is global. One that fails the check goes to <see cref="OnInvalidConfigurationRead"/> first.
        /// </summary>
        public virtual T ReadConfiguration()
        {
            var configuration = ReadStoredConfiguration();
            try
            {
                CheckConfigurationIsValid(configuration);
            }
            catch (InvalidConfigurationException exception)
            {
                OnInvalidConfigurationRead(configuration, exception);
            }

            return configuration;
        }

        private T ReadStoredConfiguration()
        {
            lock (_sync)
            {
                T configuration;
                if (ConfigurationService.TryReadSingleSetting(ConfigurationName, out configuration) && configuration != null)
                {
                    return configuration;
                }

                configuration = CreateDefaultConfiguration();
                if (_hasGlobalConfiguration)
                {
                    ConfigurationService.WriteSingleSetting(ConfigurationName, configuration);
                }

                return configuration;
            }
        }

        /// <summary>
        /// Checks the configuration, stores it and applies it.
        /// </summary>
        public virtual void WriteConfiguration(T configuration)
        {
            try
            {
                CheckConfigurationIsValid(configuration);
            }
            catch (InvalidConfigurationException exception)
            {
                OnInvalidConfigurationWrite(configuration, exception);

                // A service that handles invalid writes itself throws there to refuse one, and returns to go on with the
                // configuration it mended (the Replay Engine moves its port off one in use); without such a handler an
                // invalid configuration is refused.
                if (!HandlesInvalidWrites)
                {
                    throw;
                }
            }

            T oldConfiguration;
            lock (_sync)
            {
                oldConfiguration = ReadStoredConfiguration();
                ConfigurationService.WriteSingleSetting(ConfigurationName, configuration);
                _currentConfiguration = configuration;
            }

            ApplyConfiguration(oldConfiguration, configuration);
        }

        public virtual void SaveConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
        {
            servicesConfigurationBackupContainer.WriteConfiguration(ReadConfiguration());
        }

        public virtual void RestoreConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
        {
            var configuration = servicesConfigurationBackupContainer.ReadConfiguration<T>();
            if (configuration != null)
            {
                WriteConfiguration(configuration);
            }
        }

        protected virtual T CreateDefaultConfiguration()
        {
            return new T();
        }

        /// <summary>
        /// Throws <see cref="InvalidConfigurationException"/> for a configuration the service can't take.
        /// </summary>
        protected virtual void CheckConfigurationIsValid(T configuration)
        {
        }

        /// <summary>
        /// A stored configuration failed the check when it was read; it is still returned as it is
        /// unless the service mends it here.
        /// </summary>
        protected virtual void OnInvalidConfigurationRead(T configuration, InvalidConfigurationException exception)
        {
        }

        protected virtual void OnInvalidConfigurationWrite(T configuration, InvalidConfigurationException exception)
        {
        }

        private bool HandlesInvalidWrites
        {
            get
            {
                var handler = GetType().GetMethod(nameof(OnInvalidConfigurationWrite), BindingFlags.Instance | BindingFlags.NonPublic,
                    null, new[] { typeof(T), typeof(InvalidConfigurationException) }, null);
                return handler != null && handler.DeclaringType != typeof(ConfigurableService<T>);
            }
        }

        /// <summary>
        /// Puts a new configuration to work; the old one is null when the service starts.
        /// </summary>
        protected virtual void ApplyConfiguration(T oldConfiguration, T newConfiguration)
        {
        }
    }
}
