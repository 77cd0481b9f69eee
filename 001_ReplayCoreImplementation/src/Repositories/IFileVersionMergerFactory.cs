using System.Collections.Generic;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Repositories.FileAbstraction.Merging;

namespace Replay.Core.Implementation.Repositories
{
    /// <summary>
    /// Creates the merger that joins a chain of file versions into one.
    /// </summary>
    public interface IFileVersionMergerFactory
    {
        IFileVersionMerger Create(IEnumerable<IFileVersionInternal> fileVersionsToMerge);
    }
}
