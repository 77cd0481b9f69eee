using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// The disks of a machine, as the agent clients fill them into its metadata.
    /// </summary>
    [CollectionDataContract(Name = "diskCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DiskCollection : DisksCollection
    {
        public DiskCollection()
        {
        }

        public DiskCollection(IEnumerable<Disk> items)
            : base(items)
        {
        }
    }
}
