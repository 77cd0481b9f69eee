namespace Replay.Core.Contracts.Repositories
{
    using System;

    /// <summary>
    /// Stores named values beside a repository object; writing an existing name replaces its value.
    /// </summary>
    public interface ICustomMetadataWriter
    {
        void WriteCustomMetadata<T>(string name, T value);
    }
}
