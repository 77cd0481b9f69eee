/*
 * Groups an archive's header, the machines it holds and the segment it describes into one
 * serializable manifest. The constructor starts Agents as an empty collection; the data contract
 * serializer skips constructors, so a deserialized manifest takes Agents from the payload.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Backup
{
    [DataContract(Name = "backupManifest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class BackupManifest
    {
        public BackupManifest()
        {
            Agents = new BackupAgentCollection();
        }

        [DataMember(Name = "info")]
        public BackupInfo Info { get; set; }

        [DataMember(Name = "agents")]
        public BackupAgentCollection Agents { get; set; }

        [DataMember(Name = "segment")]
        public BackupSegmentInfo Segment { get; set; }

        [DataMember(Name = "isSeedDrive")]
        public bool IsSeedDrive { get; set; }
    }
}
