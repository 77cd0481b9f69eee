namespace Replay.Core.Contracts.RecoveryPoints.Components.Sql
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Replay.Common.Contracts.Metadata.Sql;
    using Replay.Common.Contracts.Metadata.Sql.Base;

    /// <summary>
    /// A SQL Server database found on a volume image, with its files and the result of its
    /// attachability check.
    /// </summary>
    [DataContract]
    public class Database : DatabaseBase
    {
        public Database()
        {
            CheckResults = new SqlCheckResults();
        }

        [DataMember]
        public RecoveryPointComponentStates CheckState { get; set; }

        [DataMember]
        public SqlCheckResults CheckResults { get; set; }

        [DataMember]
        public DateTime LastAttachabilityCheckTimestamp { get; set; }
    }
}
