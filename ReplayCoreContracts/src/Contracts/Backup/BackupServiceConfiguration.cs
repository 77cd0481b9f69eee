/*
 * Holds backup service settings; the constructor sets a default cap of 1,000,000 dedupe cache
 * records, while a deserialized configuration takes the cap from the payload.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Backup
{
    [DataContract(Name = "backupServiceConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class BackupServiceConfiguration
    {
        public BackupServiceConfiguration()
        {
            MaxDedupeCacheRecords = 1000000;
        }

        [DataMember(Name = "maxDedupeCacheRecords")]
        public int MaxDedupeCacheRecords { get; set; }
    }
}
