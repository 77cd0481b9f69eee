using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// The file system of a DVM repository: directories per agent, files per volume.
    /// </summary>
    public interface IRepositoryFileSystem : IDisposable
    {
        void WaitOpenFileSystem();

        IDirectory GetRootDirectory();

        ulong GetAlreadyLoadedFileVersions();

        void IncrementAlreadyLoadedFileVersions();
    }
}
