using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    [DataContract(Name = "oracleDatabase", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleDatabase
    {
        public OracleDatabase()
        {
            LogFiles = new List<string>();
        }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "openMode")]
        public string OpenMode { get; set; }

        [DataMember(Name = "logMode")]
        public string LogMode { get; set; }

        [DataMember(Name = "isInBackupMode")]
        public bool IsInBackupMode { get; set; }

        [DataMember(Name = "lastLogFileSequenceNumber")]
        public long LastLogFileSequenceNumber { get; set; }

        [DataMember(Name = "logFiles")]
        public List<string> LogFiles { get; set; }
    }
}
