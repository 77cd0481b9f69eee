using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.BackgroundJobs
{
    /// <summary>
    /// Represents an entity that writes background job info and its history.
    /// </summary>
    public interface IBackgroundJobInfoWriter
    {
        /// <summary>
        /// Writes the specified job info.
        /// </summary>
        /// <param name="jobInfo">The job info.</param>
        void Write( BackgroundJobInfo jobInfo );
    }
}
