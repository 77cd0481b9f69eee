/*
 * Declares creating a hash index from a file, a size and a use-disk flag.
 */
namespace Replay.Core.Implementation.Backup.DiskHash.Factories
{
    public interface IHashIndexFactory<TKey> where TKey : struct
    {
        IHashIndex<TKey> Create(string file, int size, bool useDisk);
    }
}
