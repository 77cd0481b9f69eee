/*
 * Builds data block caches, clamping the requested dedupe cache size into a fixed range and
 * logging at info level whenever it adjusts the request.
 */
using Replay.Core.Implementation.Backup.Writer;
using Replay.Logging;

namespace Replay.Core.Implementation.Backup
{
    public class DataBlockCacheFactory : IDataBlockCacheFactory
    {
        private const int MinAllowedArchiveDedupeCaheSize = 1000000;
        private const int MaxAllowedArchiveDedupeCaheSize = 1000000000;
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public IDataBlockCache Create(int dedupeCacheSize)
        {
            // For example, 500 becomes 1000000 and 2000000000 becomes 1000000000, while sizes
            // inside the range pass through unchanged.
            if (dedupeCacheSize < MinAllowedArchiveDedupeCaheSize)
            {
                Logger.Info(BackupLocalization.SpecifiedArchiveDedupeCaheSizeIsLow, dedupeCacheSize, MinAllowedArchiveDedupeCaheSize);
                dedupeCacheSize = MinAllowedArchiveDedupeCaheSize;
            }

            if (dedupeCacheSize > MaxAllowedArchiveDedupeCaheSize)
            {
                Logger.Info(BackupLocalization.SpecifiedArchiveDedupeCaheSizeIsHigh, dedupeCacheSize, MaxAllowedArchiveDedupeCaheSize);
                dedupeCacheSize = MaxAllowedArchiveDedupeCaheSize;
            }

            return new DataBlockCache(dedupeCacheSize);
        }
    }
}
