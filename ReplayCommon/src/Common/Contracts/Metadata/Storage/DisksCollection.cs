/*
 * A list of Disk items that serializes as the "disks" collection contract; DiskCollection builds
 * on it under another contract name.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Storage
{
    [CollectionDataContract(Name = "disks", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DisksCollection : List<Disk>
    {
        public DisksCollection()
        {
        }

        public DisksCollection(IEnumerable<Disk> items)
            : base(items)
        {
        }
    }
}
