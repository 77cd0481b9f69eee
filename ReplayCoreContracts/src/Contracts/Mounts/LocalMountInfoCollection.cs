/*
 * A list of LocalMountInfo that serializes under the contract name localMountInfoCollection.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Mounts
{
    [CollectionDataContract(Name = "localMountInfoCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class LocalMountInfoCollection : List<LocalMountInfo>
    {
        public LocalMountInfoCollection()
        {
        }

        /// <summary>
        /// Copies the given items into the new list.
        /// </summary>
        public LocalMountInfoCollection(IEnumerable<LocalMountInfo> items)
            : base(items)
        {
        }
    }
}
