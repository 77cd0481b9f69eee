using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.RecoveryPoints.Components.Sql;
using Replay.Core.Contracts.RecoveryPoints.Components.Exchange;

namespace Replay.Common.Contracts.Metadata.VolumeGroups
{
    /// <summary>
    /// The application components (SQL Server, Exchange and Oracle databases) whose files lie on a volume.
    /// The Oracle ones are the machine's instances with their database's state (backup mode).
    /// Kept in the Core contracts assembly, since the component types are Core contracts.
    /// </summary>
    [DataContract(Name = "volumeComponents", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumeComponents
    {
        [DataMember(Name = "volumeName")]
        public VolumeName VolumeName { get; set; }

        [DataMember(Name = "sqlServerComponents")]
        public SqlServerComponents SqlServerComponents { get; set; }

        [DataMember(Name = "exchangeComponents")]
        public ExchangeComponents ExchangeComponents { get; set; }

        [DataMember(Name = "oracleComponents")]
        public OracleComponents OracleComponents { get; set; }
    }
}
