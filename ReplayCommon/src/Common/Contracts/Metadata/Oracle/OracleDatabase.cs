/*
 * Extends the base Oracle database with its open and log modes, its backup state, its last log
 * sequence number, and collections of log, data and control files and pluggable databases.
 */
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
            // Each collection starts empty so callers can add to it at once;
            // DataContractSerializer bypasses constructors, so a deserialized database may still
            // hold null for any absent member.
            LogFiles = new OracleLogFileCollection();
            DataFiles = new OracleDataFileCollection();
            ControlFiles = new OracleControlFileCollection();
            PluggableDatabases = new PluggableDatabaseCollection();
        }

        /// <summary>
        /// Unknown (0) until set, and so is LogMode below.
        /// </summary>
        [DataMember(Name = "openMode", Order = 1)]
        public DatabaseOpenMode OpenMode { get; set; }

        [DataMember(Name = "logMode", Order = 2)]
        public LogMode LogMode { get; set; }

        [DataMember(Name = "isInBackupMode", Order = 3)]
        public bool IsInBackupMode { get; set; }

        [DataMember(Name = "lastLogFileSequenceNumber", Order = 4)]
        public long LastLogFileSequenceNumber { get; set; }

        /// <summary>
        /// Collection types with protobuf item wrappers, so the same object can also go through the
        /// dedupe engine's protobuf model.
        /// </summary>
        [DataMember(Name = "logFiles", Order = 5)]
        public OracleLogFileCollection LogFiles { get; set; }

        [DataMember(Name = "dataFiles", Order = 6)]
        public OracleDataFileCollection DataFiles { get; set; }

        [DataMember(Name = "controlFiles", Order = 7)]
        public OracleControlFileCollection ControlFiles { get; set; }

        [DataMember(Name = "pluggableDatabases", Order = 8)]
        public PluggableDatabaseCollection PluggableDatabases { get; set; }
    }
}
