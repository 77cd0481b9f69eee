namespace Replay.Core.Contracts.BackgroundJobs
{
    /// <summary>
    /// Queues and starts the core's background jobs.
    /// </summary>
    public interface IBackgroundJobService
    {
        IBackgroundJobsProvider BackgroundJobsProvider { get; }

        /// <summary>
        /// Whether the service starts new jobs or waits for the running ones to finish.
        /// </summary>
        BackgroundJosProcessingState State { get; set; }

        IBackgroundJob PushJobToStart(BackgroundJobRequest backgroundJobRequest);

        BackgroundJobServiceConfiguration ReadConfiguration();

        void WriteConfiguration(BackgroundJobServiceConfiguration config);
    }
}
