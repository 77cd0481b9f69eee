using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Core.Contracts.Agents;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Contracts.Clusters
{
    [DataContract(Name = "addClusterRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AddClusterRequest
    {
        [DataMember(Name = "descriptor")]
        public AgentDescriptor Descriptor { get; set; }
    }
}
