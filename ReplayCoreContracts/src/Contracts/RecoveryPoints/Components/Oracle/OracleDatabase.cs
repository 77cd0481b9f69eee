namespace Replay.Core.Contracts.RecoveryPoints.Components.Oracle
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Replay.Common.Contracts.Metadata.Oracle;

    /// <summary>
    /// An Oracle database found on a volume image.
    /// </summary>
    [DataContract]
    public class OracleDatabase : OracleDatabaseBase
    {
        public OracleDatabase()
        {
            DataFiles = new List<OracleDataFile>();
            CheckResults = new OracleCheckResult();
        }

        [DataMember]
        public string InstanceName { get; set; }

        [DataMember]
        public string OracleHomePath { get; set; }

        [DataMember]
        public List<OracleDataFile> DataFiles { get; set; }

        [DataMember]
        public OracleCheckResult CheckResults { get; set; }

        /// <summary>
        /// The integrity checks run on the database in the recovery point, and whether they failed.
        /// </summary>
        [DataMember]
        public RecoveryPointComponentStates CheckState { get; set; }
    }
}
