using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata
{
    public interface IMetadataCacheServiceAdapter
    {
        CoreMetadata GetCached();
        CoreSummaryMetadata GetCachedSummary();
        void UpdateCoreMetadataCache(CoreMetadata metadata);
    }
}
