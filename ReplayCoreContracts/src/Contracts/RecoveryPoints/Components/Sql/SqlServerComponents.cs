namespace Replay.Core.Contracts.RecoveryPoints.Components.Sql
{
    using System;
    using System.Runtime.Serialization;
    using System.Linq;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// The SQL Server instances and databases found on a volume image.
    /// </summary>
    [DataContract]
    public class SqlServerComponents
    {
        public SqlServerComponents()
        {
            Instances = new InstancesCollection();
        }

        [DataMember(Order = 1)]
        public InstancesCollection Instances { get; set; }

        [DataMember(Order = 2)]
        public RecoveryPointComponentStates CheckState { get; set; }

        /// <summary>
        /// Gets whether any instance holds a database.
        /// </summary>
        public bool HasDatabases
        {
            get { return Instances != null && Instances.Any(x => x.Databases != null && x.Databases.Count > 0); }
        }
    }
}
