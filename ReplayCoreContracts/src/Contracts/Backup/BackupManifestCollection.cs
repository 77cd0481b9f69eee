/*
 * Serializes a list of manifests as one named collection contract; one constructor makes it empty
 * and the other copies the given manifests into it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Backup
{
    [CollectionDataContract(Name = "backupManifestCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class BackupManifestCollection : List<BackupManifest>
    {
        public BackupManifestCollection() { }

        public BackupManifestCollection(IEnumerable<BackupManifest> collection) : base(collection) { }
    }
}
