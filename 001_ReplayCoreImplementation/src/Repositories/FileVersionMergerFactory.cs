using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Repositories.FileAbstraction.Merging;

namespace Replay.Core.Implementation.Repositories
{
    /// <summary>
    /// Creates the merger of a chain of file versions of one DVM repository (the repository and its index manager
    /// are those of the versions).
    /// </summary>
    public class FileVersionMergerFactory : IFileVersionMergerFactory
    {
        private readonly IBufferService _bufferService;

        public FileVersionMergerFactory(IBufferService bufferService)
        {
            _bufferService = bufferService;
        }

        public IFileVersionMerger Create(IEnumerable<IFileVersionInternal> fileVersionsToMerge)
        {
            var fileVersions = fileVersionsToMerge.ToArray();
            var repository = fileVersions.First().Repository;
            return new FileVersionMerger(fileVersions, _bufferService, repository, repository.FileVersionIndexManager);
        }
    }
}
