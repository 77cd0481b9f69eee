/*
 * Describes the shape of a cached root node: its subdirectory and file lists, its directory
 * specification and its id, with the lists typed as the same ConcurrentList that CachingDirectory
 * adds to and removes from.
 */
using System.Runtime.Serialization;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Core.Contracts.Repositories.Caching;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.Repositories.Caching
{
    public interface ICachedRootDirectory
    {
        ConcurrentList<CachedDirectory> Subdirectories { get; set; }

        ConcurrentList<CachedFile> Files { get; set; }

        DirectorySpecification Specification { get; set; }

        ulong Id { get; set; }
    }
}
