/*
 * Groups the Exchange, SQL Server and Oracle findings of a volume or volume group with the
 * volume's check state. The three Has properties answer whether each application holds databases,
 * and each returns false rather than throwing when its component is null.
 */
namespace Replay.Core.Contracts.RecoveryPoints.Components
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Core.Contracts.RecoveryPoints.Components.Exchange;
    using Replay.Core.Contracts.RecoveryPoints.Components.Oracle;
    using Replay.Core.Contracts.RecoveryPoints.Components.Sql;

    /// <summary>
    /// The applications found on a volume image (or on a group of them) and the states of their checks.
    /// </summary>
    [DataContract]
    public class VolumeImageComponents
    {
        /// <summary>
        /// The DataMember orders fix the serialized element order, so a new member needs its own
        /// unused order.
        /// </summary>
        [DataMember(Order = 1)]
        public RecoveryPointComponentStates VolumeState { get; set; }

        [DataMember(Order = 2)]
        public string VolumeGroupDisplayName { get; set; }

        /// <summary>
        /// The volume the components are on.
        /// </summary>
        [DataMember(Order = 3)]
        public Replay.Common.Contracts.Metadata.Storage.VolumeName VolumeName { get; set; }

        [DataMember(Order = 4)]
        public ExchangeComponents ExchangeComponents { get; set; }

        /// <summary>
        /// None of the three component properties is created by a constructor, so any of them may
        /// be null after deserialization.
        /// </summary>
        [DataMember(Order = 5)]
        public SqlServerComponents SqlServerComponents { get; set; }

        [DataMember(Order = 6)]
        public OracleComponents OracleComponents { get; set; }

        public bool HasExchangeDatabases
        {
            get { return ExchangeComponents != null && ExchangeComponents.HasDatabases; }
        }

        public bool HasSqlServerDatabases
        {
            // True only when some instance has a non-empty database list; for example, two
            // instances with zero and three databases give true.
            get { return SqlServerComponents != null && SqlServerComponents.HasDatabases; }
        }

        public bool HasOracleDatabases
        {
            get { return OracleComponents != null && OracleComponents.HasDatabases; }
        }
    }
}
