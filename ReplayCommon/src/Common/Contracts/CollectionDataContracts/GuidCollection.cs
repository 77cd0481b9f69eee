/*
 * Provides a list of Guids that serializes each item as a "Guid" element, under a different
 * namespace from the cloud contracts.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.CollectionDataContracts
{
    [CollectionDataContract(Namespace = "http://replay.com/common", ItemName = "Guid")]
    public class GuidCollection : List<Guid>
    {
        public GuidCollection()
        {
        }

        public GuidCollection(IEnumerable<Guid> collection)
            : base(collection)
        {
        }
    }
}
