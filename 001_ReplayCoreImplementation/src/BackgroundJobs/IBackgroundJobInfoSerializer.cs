using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.BackgroundJobs
{
    /// <summary>
    /// Represents an entity that serializes background job info instances.
    /// </summary>
    public interface IBackgroundJobInfoSerializer
    {
        /// <summary>
        /// Serializes the specified info.
        /// </summary>
        /// <param name="info">The info.</param>
        /// <returns>A serialized instance of the specified background job info.</returns>
        string Serialize(BackgroundJobInfo info);

        /// <summary>
        /// Deserializes the specified info.
        /// </summary>
        /// <param name="info">The info.</param>
        /// <returns>A deserialized instance of the specified background job info.</returns>
        BackgroundJobInfo Deserialize(string info);
    }
}
