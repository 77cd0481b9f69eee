/*
 * A clustered SQL virtual server, treated as a cluster resource group with no members of its own.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Sql
{
    [DataContract(Name = "sqlVirtualServer", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class SqlVirtualServer : Replay.Common.Contracts.Metadata.Cluster.ClusterResourceGroup
    {
    }
}
