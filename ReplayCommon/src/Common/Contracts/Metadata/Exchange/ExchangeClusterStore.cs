/*
 * An Exchange store resource of a cluster, serialized under its own contract name with only the
 * inherited Name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    [DataContract(Name = "exchangeClusterStore", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ExchangeClusterStore : Replay.Common.Contracts.Metadata.Cluster.ClusterResource
    {
    }
}
