using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Backup.Locations
{
    [CollectionDataContract]
    public class BackupLocationCollection : List<BackupLocation>
    {
        public BackupLocationCollection() { }

        public BackupLocationCollection(IEnumerable<BackupLocation> collection) : base(collection) { }
    }
}
