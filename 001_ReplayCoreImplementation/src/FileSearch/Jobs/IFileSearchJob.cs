namespace Replay.Core.Implementation.FileSearch.Jobs
{
    using Replay.Core.Contracts.BackgroundJobs;

    /// <summary>
    /// The job that searches for files in the recovery points of an agent, with a child job for each volume image.
    /// </summary>
    public interface IFileSearchJob : IParentBackgroundJob
    {
        /// <summary>
        /// Holds the search before its next volume image (and within the running one) until it is resumed.
        /// </summary>
        void PauseJob();

        void ResumeJob();
    }
}
