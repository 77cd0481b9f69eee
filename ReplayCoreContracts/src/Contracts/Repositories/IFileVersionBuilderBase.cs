using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Writes a new version of a repository file until Commit makes it part of the file.
    /// </summary>
    public interface IFileVersionBuilderBase : IDisposable
    {
        uint KeySize { get; }

        T ReadCustomMetadata<T>(string name);

        void WriteCustomMetadata<T>(string name, T value);

        IFileVersion Commit();
    }
}
