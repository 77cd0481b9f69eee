namespace Replay.Core.Implementation.BackgroundJobs
{
    /// <summary>
    /// Represents an entity that instantiates background job repository retrievers.
    /// </summary>
    public interface IBackgroundJobRepositoriesRetrieverFactory
    {
        /// <summary>
        /// Creates an instance of a background job repository retriever.
        /// </summary>
        /// <returns>An instance of a background job repository retriever.</returns>
        IBackgroundJobRepositoriesRetriever Create();
    }
}
