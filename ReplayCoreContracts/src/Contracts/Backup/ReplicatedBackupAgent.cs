/*
 * Extends BackupAgent with the slave cores of a machine, each given by id and host name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Backup
{
    [DataContract(Name = "replicatedBackupAgent", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicatedBackupAgent : BackupAgent
    {
        public ReplicatedBackupAgent()
        {
            // Only objects built in code get this empty list. DataContractSerializer skips
            // constructors, so data without slaveCores leaves the list null.
            SlaveCores = new List<SlaveCoreInfo>();
        }

        [DataMember(Name = "slaveCores")]
        public List<SlaveCoreInfo> SlaveCores { get; set; }
    }
}
