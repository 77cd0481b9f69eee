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

        [DataMember(Order = 1)]
        public string InstanceName { get; set; }

        [DataMember(Order = 2)]
        public string OracleHomePath { get; set; }

        [DataMember(Order = 3)]
        public List<OracleDataFile> DataFiles { get; set; }

        [DataMember(Order = 4)]
        public OracleCheckResult CheckResults { get; set; }

        /// <summary>
        /// The integrity checks run on the database in the recovery point, and whether they failed.
        /// </summary>
        [DataMember(Order = 5)]
        public RecoveryPointComponentStates CheckState { get; set; }
    }
}
