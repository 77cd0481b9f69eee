/*
 * Gives one slave core by id and host name. ReplicatedBackupAgent keeps a list of these, and
 * nothing ties the two values together.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Backup
{
    [DataContract(Name = "slaveCoreInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class SlaveCoreInfo
    {
        [DataMember(Name = "slaveCoreId")]
        public Guid SlaveCoreId { get; set; }

        [DataMember(Name = "slaveCoreHostName")]
        public string SlaveCoreHostName { get; set; }
    }
}
