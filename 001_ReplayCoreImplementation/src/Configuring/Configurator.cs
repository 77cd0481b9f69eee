/*
 * Abstract base for a typed configuration section stored under one name in the configuration
 * service. Every operation reads through Read, which falls back to CreateDefault when nothing is
 * stored or the stored value is null, and writes through Write. Change runs a
 * read-modify-validate-write cycle, while Set and AdjustAndSet validate a whole object before
 * writing it. Subclasses supply the name and the default, and they may override Validate and
 * Adjust.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Core.Contracts.Configuring;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Configuration;

namespace Replay.Core.Implementation.Configuring
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Whatever.")]
    [SuppressMessage("ReSharper", "RedundantExtendsListEntry", Justification = "For readability.")]
    public abstract class Configurator<TConfig> : IConfigurator<TConfig>
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        protected Configurator(IConfigurationService configurationService)
        {
            ConfigurationService = configurationService;
        }

        public virtual event EventHandler<ConfigEventArgs<TConfig>> Changed;

        protected IConfigurationService ConfigurationService { get; private set; }

        protected abstract string ConfigurationName { get; }

        protected abstract TConfig CreateDefault();

        /// <summary>
        /// Works on the object returned by Read. When nothing is stored, the action edits the
        /// default, and that edited default is then persisted.
        /// </summary>
        public void Change(Action<TConfig> changeAction, bool throwValidateException = true)
        {
            TConfig config = Read();
            changeAction(config);
            // With throwValidateException false, a failed validation is only logged and the config
            // is still written.
            SafeValidate(config, throwValidateException);
            Write(config);
        }

        public void Change(Action<TConfig> changeAction, Func<TConfig, bool> isChangeNeeded, bool throwValidateException = true)
        {
            TConfig config = Read();

            // If the predicate returns false, nothing is validated or written.
            if (isChangeNeeded(config))
            {
                changeAction(config);
                SafeValidate(config, throwValidateException);
                Write(config);
            }
        }

        public void Set(TConfig newConfig)
        {
            // Validates with throwing enabled, so Set never writes an object that fails Validate.
            SafeValidate(newConfig);
            Write(newConfig);
        }

        public void AdjustAndSet(TConfig newConfig)
        {
            // Adjust may modify the passed object before validation, so the caller's instance
            // changes too.
            Adjust(newConfig);
            Set(newConfig);
        }

        public TConfig Get()
        {
            return Read();
        }

        public virtual void Delete()
        {
            ConfigurationService.DeleteSingleSetting(ConfigurationName);
        }

        protected virtual TConfig Read()
        {
            TConfig config;
            // A failed read and a stored null both give CreateDefault(), which is not persisted
            // until a caller writes it.
            return ConfigurationService.TryReadSingleSetting(ConfigurationName, out config) && config != null ? config : CreateDefault();
        }

        protected virtual void Write(TConfig config)
        {
            ConfigurationService.WriteSingleSetting(ConfigurationName, config);
        }

        protected void SafeValidate(TConfig config, bool throwValidateException = true)
        {
            try
            {
                Validate(config);
            }
            catch (Exception exception)
            {
                if (throwValidateException)
                {
                    // A bare throw keeps the original stack trace.
                    throw;
                }
                _logger.WarnException(exception, "Error during validate configuration. Skipping...");
            }
        }

        protected virtual void Validate(TConfig config)
        {
        }

        protected virtual void Adjust(TConfig config)
        {
        }

        protected virtual void OnChanged(object sender, ConfigEventArgs<TConfig> args)
        {
            // Copying the delegate to a local first means a handler removed on another thread
            // between the check and the call cannot cause a null invocation.
            var mhandler = Changed;
            if (mhandler != null)
            {
                mhandler(sender, args);
            }
        }
    }
}
