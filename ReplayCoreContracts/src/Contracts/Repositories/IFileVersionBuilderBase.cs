using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Writes a new version of a repository file until Commit makes it part of the file.
    /// </summary>
    public interface IFileVersionBuilderBase : ICustomMetadata, IDisposable
    {
        uint KeySize { get; }

        IFileVersion Commit();
    }
}
