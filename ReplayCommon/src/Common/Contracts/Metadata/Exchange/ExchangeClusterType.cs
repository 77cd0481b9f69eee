using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// How an Exchange server is clustered.
    /// </summary>
    [DataContract(Name = "exchangeClusterType", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum ExchangeClusterType
    {
        [EnumMember]
        Standalone = 0,

        /// <summary>Single copy cluster (Exchange 2007 active/passive failover cluster).</summary>
        [EnumMember]
        ActiveFailoverCluster = 1,

        /// <summary>Cluster continuous replication (Exchange 2007 log replay).</summary>
        [EnumMember]
        LogReplay = 2,

        /// <summary>Database availability group member (Exchange 2010 and later).</summary>
        [EnumMember]
        Database = 3,

        /// <summary>Member of a DAG reached through its data access point.</summary>
        [EnumMember]
        DataAccess = 4
    }
}
