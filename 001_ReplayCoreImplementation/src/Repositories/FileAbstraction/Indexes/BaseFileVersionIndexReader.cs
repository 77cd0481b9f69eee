using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Indexes
{
    /// <summary>
    /// The index of a file version that stands on its own: every block the volume had is in it.
    /// </summary>
    public class BaseFileVersionIndexReader : FileVersionIndexReaderWriter
    {
        internal BaseFileVersionIndexReader(IRpfsFile file, ulong capacity)
            : base(file, capacity)
        {
        }
    }
}
