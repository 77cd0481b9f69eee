/*
 * Provides a serializable list of Win32DiskPartition under its own collection contract name; the
 * second constructor copies the given sequence.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.CommonOS
{
    [CollectionDataContract(Name = "win32DiskPartitionCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class Win32DiskPartitionCollection : List<Win32DiskPartition>
    {
        public Win32DiskPartitionCollection()
        {
        }

        public Win32DiskPartitionCollection(IEnumerable<Win32DiskPartition> items)
            : base(items)
        {
        }
    }
}
