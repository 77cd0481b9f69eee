using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.RecoveryPoints.Components.Sql;
using Replay.Core.Contracts.RecoveryPoints.Components.Exchange;

namespace Replay.Core.Contracts.Transfer
{
    [DataContract(Name = "volumeComponents", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumeComponents
    {
        [DataMember(Name = "volumeName")]
        public VolumeName VolumeName { get; set; }

        [DataMember(Name = "sqlServerComponents")]
        public SqlServerComponents SqlServerComponents { get; set; }

        [DataMember(Name = "exchangeComponents")]
        public ExchangeComponents ExchangeComponents { get; set; }
    }
}
