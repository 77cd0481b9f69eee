/*
 * A list of tape backup snapshots that is serialized as one collection contract and can be used
 * like any List.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;

namespace Replay.Core.Contracts.Tapes
{
    [CollectionDataContract(Name = "tapeBackupSnapshotCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class TapeBackupSnapshotCollection : List<TapeBackupSnapshot>
    {
        public TapeBackupSnapshotCollection() { }

        /// <summary>
        /// The items are copied into the new list, and List throws ArgumentNullException if
        /// collection is null.
        /// </summary>
        public TapeBackupSnapshotCollection(IEnumerable<TapeBackupSnapshot> collection) : base(collection) { }
    }
}
