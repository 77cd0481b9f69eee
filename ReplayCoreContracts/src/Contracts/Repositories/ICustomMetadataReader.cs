namespace Replay.Core.Contracts.Repositories
{
    using System;

    /// <summary>
    /// Reads named values stored beside a repository object (a volume snapshot, a file version, a directory).
    /// </summary>
    public interface ICustomMetadataReader
    {
        /// <summary>
        /// Returns the value stored under <paramref name="name"/>, or default(T) when there is none.
        /// </summary>
        T ReadCustomMetadata<T>(string name);
    }
}
