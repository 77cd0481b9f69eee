/*
 * A list of VolumeGuidName entries that serializes as the "guidNames" collection contract.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// Volumes named by their GUID names.
    /// </summary>
    [CollectionDataContract(Name = "guidNames", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class GuidNameCollection : List<VolumeGuidName>
    {
        public GuidNameCollection()
        {
        }

        /// <summary>
        /// Copies the given items into the new list; the base List constructor throws on a null
        /// sequence.
        /// </summary>
        public GuidNameCollection(IEnumerable<VolumeGuidName> items)
            : base(items)
        {
        }
    }
}
