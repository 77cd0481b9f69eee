/*
 * Thin adapter that forwards core metadata reads and cache updates to IMetadataCacheService. It
 * keeps no state besides that service and adds no caching of its own, so each call reaches the
 * service.
 */
namespace Replay.Core.Implementation.Metadata
{
    using Replay.Common.Contracts.Metadata;
    using Replay.Core.Contracts.Metadata.Cache;

    public class MetadataCacheServiceAdapter : IMetadataCacheServiceAdapter
    {
        private readonly IMetadataCacheService _metadataCacheService;

        public MetadataCacheServiceAdapter(IMetadataCacheService metadataCacheService)
        {
            _metadataCacheService = metadataCacheService;
        }

        public CoreMetadata GetCached()
        {
            var result = _metadataCacheService.GetCoreMetadata();
            return result;
        }

        public CoreSummaryMetadata GetCachedSummary()
        {
            var result = _metadataCacheService.GetCoreSummaryMetadata();
            return result;
        }

        public void UpdateCoreMetadataCache(CoreMetadata metadata)
        {
            _metadataCacheService.UpdateCoreMetadataCache(metadata);
        }
    }
}
