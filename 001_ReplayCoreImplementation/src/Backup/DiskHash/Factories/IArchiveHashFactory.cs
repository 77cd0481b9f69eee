/*
 * Declares creating a persistent hash with ulong keys from an initial size.
 */
namespace Replay.Core.Implementation.Backup.DiskHash.Factories
{
    public interface IArchiveHashFactory
    {
        IPersistentHash<ulong, T> Create<T>(int initialSize);
    }
}
