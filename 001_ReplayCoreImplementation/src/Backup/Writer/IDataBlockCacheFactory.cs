/*
 * Declares a factory building data block caches from a dedupe cache size.
 */
namespace Replay.Core.Implementation.Backup.Writer
{
    public interface IDataBlockCacheFactory
    {
        IDataBlockCache Create(int dedupeCacheSize);
    }
}
