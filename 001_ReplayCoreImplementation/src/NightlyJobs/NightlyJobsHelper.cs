using Replay.Core.Contracts.NightlyJobs;

namespace Replay.Core.Implementation.NightlyJobs
{
    /// <summary>
    /// Converts between the stored nightly jobs configuration and the settings shown to users.
    /// </summary>
    public static class NightlyJobsHelper
    {
        /// <summary>
        /// The settings carry the start time only; the jobs are added by the caller.
        /// </summary>
        public static NightlyJobsSettings ToSettings(NightlyJobsConfiguration configuration)
        {
            var settings = new NightlyJobsSettings();
            if (configuration != null)
            {
                settings.StartTime = configuration.StartTime;
            }
            return settings;
        }

        public static NightlyJobsConfiguration ToConfiguration(NightlyJobsSettings settings)
        {
            var configuration = new NightlyJobsConfiguration();
            if (settings != null)
            {
                configuration.StartTime = settings.StartTime;
            }
            return configuration;
        }
    }
}
