/*
 * Supplies the two members the Configurator base leaves open, the setting's name and its default,
 * from constructor arguments, so one generic class serves every report setting;
 * ReportsConfigurationService builds one for Font and one for PageLayout this way.
 */
using System;
using Replay.Core.Implementation.Configuring;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Reporting.Configuring
{
    /// <summary>
    /// One setting of report documents, stored under its name; where none is stored, the given default.
    /// </summary>
    public class ReportSettingConfigurator<TConfig> : Configurator<TConfig>
    {
        private readonly string _configurationName;
        private readonly Func<TConfig> _createDefault;

        public ReportSettingConfigurator(IConfigurationService configurationService, string configurationName, Func<TConfig> createDefault)
            : base(configurationService)
        {
            _configurationName = configurationName;
            _createDefault = createDefault;
        }

        protected override string ConfigurationName
        {
            get { return _configurationName; }
        }

        /// <summary>
        /// Runs the factory on each call; the PageLayout factory, for example, yields a fresh
        /// PageLayoutConfiguration every time, so callers do not share one default object.
        /// </summary>
        protected override TConfig CreateDefault()
        {
            return _createDefault();
        }
    }
}
