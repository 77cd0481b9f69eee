using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// One file (extent) of a DVM repository and the dedupe file system behind it.
    /// </summary>
    public interface IRepositoryFile
    {
        Guid Id { get; }

        bool IsMounted { get; }

        bool IsNetworkLocation { get; }

        RepositoryFileSpecification Specification { get; set; }

        RepositoryFileStats Statistics { get; }

        ulong Capacity { get; }

        ulong Available { get; }

        void Reformat();

        void Mount();

        void Unmount();

        RepositoryFileInfo GetInfo();
    }
}
