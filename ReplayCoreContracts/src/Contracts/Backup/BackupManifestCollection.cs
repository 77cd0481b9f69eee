using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Backup
{
    [CollectionDataContract]
    public class BackupManifestCollection : List<BackupManifest>
    {
        public BackupManifestCollection() { }

        public BackupManifestCollection(IEnumerable<BackupManifest> collection) : base(collection) { }
    }
}
