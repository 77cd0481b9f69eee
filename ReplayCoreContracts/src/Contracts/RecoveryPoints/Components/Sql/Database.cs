namespace Replay.Core.Contracts.RecoveryPoints.Components.Sql
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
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

        [DataMember(Order = 1)]
        public RecoveryPointComponentStates CheckState { get; set; }

        [DataMember(Order = 2)]
        public SqlCheckResults CheckResults { get; set; }

        [DataMember(Order = 3)]
        public DateTime LastAttachabilityCheckTimestamp { get; set; }

        private static readonly string[] ReportServiceDatabaseNames = { "ReportServer", "ReportServerTempDB" };

        private static readonly string[] PolyBaseDatabaseNames = { "DWConfiguration", "DWDiagnostics", "DWQueue" };

        /// <summary>
        /// Whether the database is a Reporting Services catalog (ReportServer, ReportServerTempDB, or either
        /// with the "$InstanceName" suffix of a named instance).
        /// </summary>
        public bool IsReportServiceDatabase()
        {
            if (string.IsNullOrEmpty(Name))
            {
                return false;
            }

            var baseName = Name.Split('$')[0];
            return ReportServiceDatabaseNames.Any(name => string.Equals(name, baseName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Whether the database is one of the PolyBase databases that SQL Server 2016 and later create for the instance.
        /// </summary>
        public bool IsPolyBaseDatabase(InstanceBase instance)
        {
            if (string.IsNullOrEmpty(Name) || (instance != null && instance.Version != SqlServerVersion.Unknown && instance.Version < SqlServerVersion.Sql2016))
            {
                return false;
            }

            return PolyBaseDatabaseNames.Any(name => string.Equals(name, Name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Whether the database is a secondary replica of an availability group, which can't be attached.
        /// </summary>
        public bool IsSecondaryRoleDatabase()
        {
            return !string.IsNullOrEmpty(AvailabilityGroupName)
                && string.Equals(AvailabilityReplicaRole, "SECONDARY", StringComparison.OrdinalIgnoreCase);
        }
    }
}
