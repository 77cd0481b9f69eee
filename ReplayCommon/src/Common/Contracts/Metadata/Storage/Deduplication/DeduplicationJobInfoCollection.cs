/*
 * A list of deduplication job entries, serialized as deduplicationJobInfoCollection; unlike the
 * Oracle collections it has no protobuf-net mapping, only the two List constructors.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Storage.Deduplication
{
    [CollectionDataContract(Name = "deduplicationJobInfoCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DeduplicationJobInfoCollection : List<DeduplicationJobInfo>
    {
        public DeduplicationJobInfoCollection()
        {
        }

        public DeduplicationJobInfoCollection(IEnumerable<DeduplicationJobInfo> items)
            : base(items)
        {
        }
    }
}
