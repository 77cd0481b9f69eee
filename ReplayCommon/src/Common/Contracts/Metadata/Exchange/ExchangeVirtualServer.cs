/*
 * Names an Exchange virtual server as a cluster resource group in the serialized contract, adding
 * no members of its own.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    [DataContract(Name = "exchangeVirtualServer", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ExchangeVirtualServer : Replay.Common.Contracts.Metadata.Cluster.ClusterResourceGroup
    {
    }
}
