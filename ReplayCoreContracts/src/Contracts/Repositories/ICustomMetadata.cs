namespace Replay.Core.Contracts.Repositories
{
    using System;

    /// <summary>
    /// Named values stored beside a repository object, read and written.
    /// </summary>
    public interface ICustomMetadata : ICustomMetadataReader, ICustomMetadataWriter
    {
    }
}
