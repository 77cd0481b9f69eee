/*
 * Declares creating a key–value data writer bound to one file path.
 */
using Replay.Core.Contracts.Backup;

namespace Replay.Core.Implementation.Backup.DiskHash.Factories
{
    public interface IDataWriterFactory<TKey, TValue> where TKey : struct
    {
        IDataWriter<TKey, TValue> Create(string file);
    }
}
