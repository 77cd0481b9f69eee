using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Sql
{
    [DataContract(Name = "sqlVirtualInstance", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class SqlVirtualInstance : Replay.Common.Contracts.Metadata.Cluster.ClusterResource
    {
    }
}
