using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Oracle.Enums;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    [DataContract(Name = "oracleDatabase", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleDatabase : OracleDatabaseBase
    {
        public OracleDatabase()
        {
            LogFiles = new OracleLogFileCollection();
            DataFiles = new OracleDataFileCollection();
            ControlFiles = new OracleControlFileCollection();
            PluggableDatabases = new PluggableDatabaseCollection();
        }

        [DataMember(Name = "openMode")]
        public DatabaseOpenMode OpenMode { get; set; }

        [DataMember(Name = "logMode")]
        public LogMode LogMode { get; set; }

        [DataMember(Name = "isInBackupMode")]
        public bool IsInBackupMode { get; set; }

        [DataMember(Name = "lastLogFileSequenceNumber")]
        public long LastLogFileSequenceNumber { get; set; }

        [DataMember(Name = "logFiles")]
        public OracleLogFileCollection LogFiles { get; set; }

        [DataMember(Name = "dataFiles")]
        public OracleDataFileCollection DataFiles { get; set; }

        [DataMember(Name = "controlFiles")]
        public OracleControlFileCollection ControlFiles { get; set; }

        [DataMember(Name = "pluggableDatabases")]
        public PluggableDatabaseCollection PluggableDatabases { get; set; }
    }
}
