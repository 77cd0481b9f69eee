using System;

namespace Replay.Core.Contracts.NightlyJobs
{
    /// <summary>
    /// Runs the registered nightly jobs each night at the configured time, and keeps their settings.
    /// </summary>
    public interface INightlyJobsService
    {
        event EventHandler<EventArgs> NightlyJobsStarted;

        event EventHandler<EventArgs> NightlyJobsCompleted;

        void RegisterNightlyJob(NightlyJobDescriptor jobDescriptor);

        void CancelNightlyJobs();

        NightlyJobsSettings GetNightlyJobsSettings();

        /// <summary>
        /// The settings without the per-machine entries.
        /// </summary>
        NightlyJobsSettings GetNightlyJobsSettingsLight();

        void SetNightlyJobsSettings(NightlyJobsSettings nightlyJobsSettings);

        NightlyJobSettingsStateCollection GetAgentNightlyJobs(Guid agentId);

        void SetAgentNightlyJobs(Guid agentId, NightlyJobIdCollection enabledJobIds);

        NightlyJobsStatus GetNightlyJobsStatus();

        NightlySettings GetJobConfiguration(NightlyJobId jobId, Guid agentId);

        void SetJobConfiguration(NightlyJobId jobId, Guid agentId, NightlySettings settings);
    }
}
