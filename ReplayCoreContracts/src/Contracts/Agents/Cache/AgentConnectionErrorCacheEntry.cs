using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Replication.Status;

namespace Replay.Core.Contracts.Agents.Cache
{
    [DataContract(Name = "agentConnectionErrorCacheEntry", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentConnectionErrorCacheEntry
    {
    }
}
