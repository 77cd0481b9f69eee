namespace Replay.Core.Contracts.RecoveryPoints.Components.Oracle
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// The Oracle databases found on a volume image.
    /// </summary>
    [DataContract]
    public class OracleComponents
    {
        public OracleComponents()
        {
            Databases = new OracleDatabaseCollection();
        }

        [DataMember(Order = 1)]
        public OracleDatabaseCollection Databases { get; set; }

        [DataMember(Order = 2)]
        public RecoveryPointComponentStates CheckState { get; set; }

        /// <summary>
        /// Gets whether any database was found.
        /// </summary>
        public bool HasDatabases
        {
            get { return Databases != null && Databases.Count > 0; }
        }
    }
}
