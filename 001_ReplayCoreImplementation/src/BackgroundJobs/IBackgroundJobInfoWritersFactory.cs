namespace Replay.Core.Implementation.BackgroundJobs
{
    /// <summary>
    /// Represents an entity that instantiates <see cref="IBackgroundJobInfoWriter"/> instances.
    /// </summary>
    public interface IBackgroundJobInfoWritersFactory
    {
        /// <summary>
        /// Instantiates the background job info writers.
        /// </summary>
        /// <returns>Instances of the background job info writers.</returns>
        IBackgroundJobInfoWriter[] CreateWriters();
    }
}
