using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Indexes
{
    /// <summary>
    /// The index of an incremental file version: only the blocks it wrote are in it; the others come from older versions of its chain.
    /// </summary>
    public class IncrementalFileVersionIndexReader : FileVersionIndexReaderWriter
    {
        internal IncrementalFileVersionIndexReader(IRpfsFile file, ulong capacity)
            : base(file, capacity)
        {
        }
    }
}
