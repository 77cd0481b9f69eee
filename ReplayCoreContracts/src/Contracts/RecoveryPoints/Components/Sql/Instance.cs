namespace Replay.Core.Contracts.RecoveryPoints.Components.Sql
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using Replay.Common.Contracts.Metadata.Sql.Base;

    /// <summary>
    /// A SQL Server instance found on a volume image.
    /// </summary>
    [DataContract]
    public class Instance : InstanceBase
    {
        public Instance()
        {
            Databases = new DatabaseCollection();
        }

        [DataMember(Order = 1)]
        public DatabaseCollection Databases { get; set; }

        [DataMember(Order = 2)]
        public string VersionNumber { get; set; }

        /// <summary>
        /// The checks run on the instance's databases in the recovery point, and whether they failed.
        /// </summary>
        [DataMember(Order = 3)]
        public RecoveryPointComponentStates CheckState { get; set; }

        /// <summary>
        /// Gets whether the instance holds no database other than its system databases.
        /// </summary>
        public bool HasSystemDatabasesOnly
        {
            get { return Databases == null || Databases.All(database => database.IsSystemDatabase); }
        }

        /// <summary>
        /// The databases of the instance that are not system databases.
        /// </summary>
        public IEnumerable<Database> NonSystemDatabases()
        {
            return Databases == null ? Enumerable.Empty<Database>() : Databases.Where(database => !database.IsSystemDatabase);
        }
    }
}
