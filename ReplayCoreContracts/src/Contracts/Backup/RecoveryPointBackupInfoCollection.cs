/*
 * The list type that IBackupService.GetBackupRecoveryPoints returns. The collection contract gives
 * it its wire name, and the second constructor copies any sequence of entries into it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Backup
{
    [CollectionDataContract(Name = "recoveryPointBackupInfoCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RecoveryPointBackupInfoCollection : List<RecoveryPointBackupInfo>
    {
        public RecoveryPointBackupInfoCollection() { }

        public RecoveryPointBackupInfoCollection(IEnumerable<RecoveryPointBackupInfo> collection) : base(collection) { }
    }
}
