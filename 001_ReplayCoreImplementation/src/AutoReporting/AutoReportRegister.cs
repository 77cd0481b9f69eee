/*
 * Keeps, for each scheduled report id, the end time of its last report in a configuration child
 * namespace, keyed by the id's string form. Writes, reads and deletes all go through the one
 * namespace opened at construction.
 */
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Configuration;
using System;

namespace Replay.Core.Implementation.AutoReporting
{
    public class AutoReportRegister : IAutoReportRegister
    {
        public static readonly string ConfigurationName = @"AutoReport\Register";
        private readonly IConfigurationService _configurationService;

        public AutoReportRegister(IConfigurationService configurationService)
        {
            // The child namespace is opened once here, so every later setting call works inside it
            // rather than in the root configuration.
            _configurationService = configurationService.OpenChildNamespace(ConfigurationName);
        }

        public void WriteLastReportEndTime(Guid autoReportId, DateTime reportEndTime)
        {
            _configurationService.WriteSingleSetting(autoReportId.ToString(), reportEndTime);
        }

        public DateTime ReadLastReportEndTime(Guid autoReportId)
        {
            return _configurationService.ReadSingleSetting<DateTime>(autoReportId.ToString());
        }

        public void DeleteReportRecord(Guid autoReportId)
        {
            _configurationService.DeleteSingleSetting(autoReportId.ToString());
        }
    }
}
