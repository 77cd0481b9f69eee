/*
 * A list of backup locations that can be serialized. The collection contract gives it its wire
 * name, and the second constructor copies any sequence of locations.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Backup.Locations
{
    [CollectionDataContract(Name = "backupLocationCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class BackupLocationCollection : List<BackupLocation>
    {
        public BackupLocationCollection() { }

        public BackupLocationCollection(IEnumerable<BackupLocation> collection) : base(collection) { }
    }
}
