/*
 * Holds an edition's replication limits as one overall Enabled switch plus a separate switch and
 * cap for the master role and for the slave role.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Limitation
{
    /// <summary>
    /// With how many Cores an edition replicates, as the master and as the slave.
    /// </summary>
    [DataContract(Name = "replicationLimitations", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicationLimitations
    {
        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [DataMember(Name = "masterReplicationLimitationEnabled")]
        public bool MasterReplicationLimitationEnabled { get; set; }

        /// <summary>
        /// A signed int that the class itself does not bound.
        /// </summary>
        [DataMember(Name = "maxMasterReplicationCores")]
        public int MaxMasterReplicationCores { get; set; }

        [DataMember(Name = "slaveReplicationLimitationEnabled")]
        public bool SlaveReplicationLimitationEnabled { get; set; }

        [DataMember(Name = "maxSlaveReplicationCores")]
        public int MaxSlaveReplicationCores { get; set; }

        public bool IsEnabled()
        {
            return Enabled;
        }

        /// <summary>
        /// Counts only when Enabled and the role's own flag are both set; for example, Enabled
        /// false with MasterReplicationLimitationEnabled true gives false.
        /// </summary>
        public bool IsMasterReplicationLimitationEnabled()
        {
            return Enabled && MasterReplicationLimitationEnabled;
        }

        public bool IsSlaveReplicationLimitationEnabled()
        {
            // Uses the same rule as the master check, for the slave flag.
            return Enabled && SlaveReplicationLimitationEnabled;
        }
    }
}
